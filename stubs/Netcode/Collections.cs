// Stand-in for Unity's Collections package (Unity.Collections), not the real package: only the
// Allocator label that FastBufferWriter takes (the stand-in's buffers are plain managed arrays).
namespace Unity.Collections
{
    public enum Allocator { Temp }
}
