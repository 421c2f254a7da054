/*
 * Holds a file path given at construction; ToString returns only its file-name part.
 */
namespace G70xSystem
{
    public class Preset
    {
        private readonly string path;

        public Preset(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            return System.IO.Path.GetFileName(Path);
        }

        public string Path => path;
    }
}
