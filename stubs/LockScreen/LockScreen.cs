// Stand-in for the Windows lock screen API (Windows.Storage.StorageFile, Windows.System.UserProfile.LockScreen):
// the image is copied to LocalApplicationData/LockScreen as "lockscreen" plus its extension.
#nullable disable
using Windows.Storage;

namespace Windows.Storage
{
    public class StorageFile(string path)
    {
        public string Path { get; } = path;

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException("The system cannot find the file specified.", path);
    }
}

namespace Windows.System.UserProfile
{
    public static class LockScreen
    {
        /// <summary>
        /// Windows sets the lock screen image; this stub only copies the file, finishing before it
        /// returns.
        /// </summary>
        public static Task SetImageFileAsync(StorageFile value)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LockScreen");
            Directory.CreateDirectory(dir);
            foreach (var old in Directory.GetFiles(dir, "lockscreen.*")) File.Delete(old);
            File.Copy(value.Path, Path.Combine(dir, "lockscreen" + Path.GetExtension(value.Path)));
            return Task.CompletedTask;
        }
    }
}
