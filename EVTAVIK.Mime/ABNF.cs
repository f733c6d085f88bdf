/*
 * Declares the sealed ABNF class with a public constructor that sets no state.
 */
using System.Web.UI;

namespace EVTAVIK.Mime
{
    public sealed partial class ABNF
    {
        public ABNF() { }
    }
}
