/*
 * The request stream type the client uses; it adds nothing to its base.
 */
namespace velteTix
{
    public class TkbmMWStandardRequestStream : TkbmMWCustomRequestStream
    {
    }
}
