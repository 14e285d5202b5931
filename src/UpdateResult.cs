/*
 * Two plain data classes with public fields and no logic; nothing here fills or checks them, so
 * their meaning rests with the code that sets them.
 */
namespace MuLauncher
{
    internal class UpdateEntry
    {
        public string Path;
        public long Size;
        public string Md5;
        public long ZSize;
        public int Mode;
    }
    internal class UpdateResult
    {
        public bool Ok;
        public bool CanPlay;
        public bool SelfUpdated;
        public bool Deferred;
        public bool MustClose;
        public string Text;
        public string Sub;
        public int Downloaded;
    }
}
