/*
 * Hands out script lines one at a time; InstallScript stops at null.
 */
namespace Util.Sql
{
    public interface ISqlScriptSource
    {
        SqlScriptLine GetNextScriptLine();
    }
}
