// Stand-in for the browser document interop (mshtml): the two document members InfoPage uses, late-bound through IDispatch.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        [DispId(1025)]
        string url { get; }

        [DispId(1088)]
        IHTMLElement getElementById(string v);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        [DispId(-2147417086)]
        string innerHTML { get; set; }
    }
}
