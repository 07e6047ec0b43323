/*
 * A COMException with a fixed message that the cursor throws when its data reader is absent or has
 * no more rows.
 */
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    public class CursorEndException:COMException
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private const string CursorEndMessage = "GISquirrelCursor end";

        public CursorEndException() : base()
        {
        }

        public override string Message
        {
            get { return CursorEndMessage; }
        }

        protected new int HResult
        {
            get { return E_FAIL; }
        }
    }
}
