using System.Collections.Generic;

namespace BrimeTix
{
    /// <summary>What Open.Checked found out about the login and the database it opened.</summary>
    internal class SqlLoginInfo
    {
        public string Login;
        public bool ReadOnly;
        /// <summary>The roles and permissions through which the login could change the database.</summary>
        public List<string> CanChange = new List<string>();
    }
}
