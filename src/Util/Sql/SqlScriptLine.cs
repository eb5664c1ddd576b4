/*
 * Holds a batch's text and a flag that is true for USE lines, which MSSQLScriptSource sends as
 * directives.
 */
namespace Util.Sql
{
    using System;

    public class SqlScriptLine
    {
        private bool directive;
        private string scriptLine;

        public SqlScriptLine(bool directive, string scriptLine)
        {
            // Refusing null keeps ScriptLine from ever returning null.
            if (scriptLine == null)
            {
                throw new ArgumentNullException("scriptLine", "scriptLine must not be null");
            }
            this.directive = directive;
            this.scriptLine = scriptLine;
        }

        public bool Directive
        {
            get
            {
                return this.directive;
            }
        }

        public string ScriptLine
        {
            get
            {
                return this.scriptLine;
            }
        }
    }
}
