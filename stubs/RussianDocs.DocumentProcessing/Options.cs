// Stand-in for the engine's run settings (see Imaging.cs): the stand-in accepts them and needs none.
namespace RussianDocs.DocumentProcessing.Inference
{
    public enum Device
    {
        cpu,
    }
}

namespace RussianDocs.DocumentProcessing.Modules
{
    public enum OcrTier
    {
        None,
    }
}

namespace RussianDocs.DocumentProcessing.Pipeline
{
    public sealed class RunOptions
    {
        public double Docconf { get; set; }

        public int ImgSize { get; set; }

        public bool Quiet { get; set; }
    }
}
