/*
 * Holds the inputs for one encoding run: a source given as an open handle or a file path, a target
 * file, and two lists of fields to encode.
 */
namespace CipherJSON
{
    public class EncodeParams
    {
        public int? SourceHandle { get; private set; }
        public string SourceFile { get; private set; }
        public string TargetFile { get; set; }
        public string[] FieldsToEncode { get; set; }
        public string[] BigFieldsToEncode { get; set; }

        public void SetHandle(int handle)
        {
            SourceHandle = handle;
        }

        public void SetFile(string file)
        {
            SourceFile = file;
        }
    }
}
