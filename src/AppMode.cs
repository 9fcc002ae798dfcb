/*
 * Holds a dev flag fixed at construction; IsDev reports it unchanged.
 */
namespace Docker.Service
{
    public class AppMode
    {
        private readonly bool _dev;

        public AppMode(bool dev)
        {
            _dev = dev;
        }

        public bool IsDev()
        {
            return _dev;
        }
    }
}
