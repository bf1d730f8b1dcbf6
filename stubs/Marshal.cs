// Stand-in for Marshal's COM release calls. Under Mono they throw ArgumentException for anything
// that isn't a COM object, and the IMAPI2 stand-ins are plain objects. Being in the global
// namespace, this class is found before the Marshal of System.Runtime.InteropServices.
using System;

public static class Marshal
{
    /// <summary>
    /// Lets go of what a stand-in holds (the image stream its files).
    /// </summary>
    public static void ReleaseComObject(object o)
    {
        var disposable = o as IDisposable;
        if (disposable != null)
        {
            disposable.Dispose();
        }
    }

    public static void FinalReleaseComObject(object o)
    {
        ReleaseComObject(o);
    }
}
