// Stand-in for the VISA library's resource manager calls: it finds the enabled modules of the simulated
// chassis (Chassis.cs) whose address fits a VISA expression ('?' one character, '*' any run).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Agilent.ModularInstruments.Common.IO
{
    public static class AgVisa32
    {
        private const int VI_SUCCESS = 0;
        private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

        private static int sNextHandle = 1;
        private static readonly Dictionary<int, Queue<string>> sFindLists = new Dictionary<int, Queue<string>>();

        public static int viOpenDefaultRM(out int sesn)
        {
            sesn = sNextHandle++;
            return VI_SUCCESS;
        }

        /// <summary>
        /// The first match goes into desc; the rest wait for viFindNext on vi.
        /// </summary>
        public static int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc)
        {
            Regex pattern = new Regex("^" + Regex.Escape(expr).Replace(@"\?", ".").Replace(@"\*", ".*") + "$");
            var found = new Queue<string>(Chassis.Modules.Where(m => m.Enabled && pattern.IsMatch(m.Address)).Select(m => m.Address));
            vi = sNextHandle++;
            retCount = found.Count;
            sFindLists[vi] = found;
            desc.Clear();
            if (retCount == 0)
            {
                return VI_ERROR_RSRC_NFOUND;
            }
            desc.Append(found.Dequeue());
            return VI_SUCCESS;
        }

        public static int viFindNext(int vi, StringBuilder desc)
        {
            desc.Clear().Append(sFindLists[vi].Dequeue());
            return VI_SUCCESS;
        }

        public static int viClose(int vi)
        {
            sFindLists.Remove(vi);
            return VI_SUCCESS;
        }
    }
}
