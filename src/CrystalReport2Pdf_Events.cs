using System;
using System.Runtime.InteropServices;

namespace CreateCrystalReport
{
    // COM event source of CreateCrystalReport; no event is raised yet.
    [
        Guid("6B1E8C52-3A4D-4F7B-9C21-5E0D8A7F4B93"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)
    ]
    public interface CrystalReport2Pdf_Events
    {
    }
}
