/*
 * Holds one byte buffer whose length is set once at construction.
 */
namespace BelviLin.Communications;

internal class StateObject
{
    internal readonly byte[] SBuffer;

    internal StateObject(int len)
    {
        SBuffer = new byte[len];
    }
}
