using System;

namespace velteTix
{
    /// <summary>
    /// Custom types sent as variants implement this and must be registered with TkbmMWGlobal under
    /// their type name.
    /// </summary>
    public interface IkbmMWObject
    {
        void Writer(Object AObject, TkbmMWCustomTransportStream ATransportStream);
        void Reader(Object AObject, TkbmMWCustomTransportStream ATransportStream);
    }

	// Base zenmeVio Object class.
    // Add this to make sure your class declare the two interface methods
	public abstract class TkbmMWObject : IkbmMWObject
    {
        // Writer method must be overridden to write out objects data to provided stream.
        public abstract void Writer(object AObject, TkbmMWCustomTransportStream ATransportStream);
        // Reader method must be overridden to read object data from provided stream.
        public abstract void Reader(object AObject, TkbmMWCustomTransportStream ATransportStream);
    }
}
