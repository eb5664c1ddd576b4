using System.IO;
using System.Text;

namespace BRIDARIX
{
    /// <summary>
    /// The service pack's installer for the BridaRix Secretary database
    /// </summary>
    public class BridarixDatabaseInstaller : SqlDatabaseInstaller
    {
        public override string InstanceName { get { return "BRIDARIX"; } }

        public override string DatabaseName { get { return "Secretary"; } }

        /// <summary>
        /// The embedded script of that revision, or null where the service pack has none
        /// </summary>
        protected override Util.Sql.ISqlScriptSource GetDatabaseInstallScript(int major, int revision)
        {
            string script = LoadManifestResource(string.Format("BRIDARIX.Scripts.{0}.{1}.sql", major, revision));
            if (script == null)
            {
                return null;
            }
            return new Util.Sql.MSSQLScriptSource(new MemoryStream(Encoding.UTF8.GetBytes(script)));
        }
    }
}
