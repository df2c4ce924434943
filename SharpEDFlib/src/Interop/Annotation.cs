/*
 * Fixed sbyte buffers keep the 20- and 513-element arrays inline inside the struct, so the whole
 * record is one flat block of memory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace SharpEDFlib.Interop
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matches API")]
    [SuppressMessage("Style", "IDE0044:Add readonly modifier", Justification = "Matches API")]
    public unsafe struct Annotation
    {
        public long onset;
        public long duration_l;
        public fixed sbyte duration[20];
        public fixed sbyte annotation[513];
    }
}
