using System.IO;

namespace MuLauncher
{
    /// <summary>
    /// Fallo al sustituir un fichero porque algún proceso lo tenía abierto (ERROR_SHARING_VIOLATION /
    /// ERROR_LOCK_VIOLATION). Lo lanza Updater.Replace.
    /// </summary>
    internal class FileInUseException : IOException
    {
        public FileInUseException(string msg) : base(msg) { }
    }
}
