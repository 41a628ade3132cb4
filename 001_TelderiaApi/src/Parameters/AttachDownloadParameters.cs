/*
 * Holds the inputs for downloading an attachment, with defaults of Both for Source, Normal for
 * Mode and an unscaled factor of 1.0.
 */
using Telderia.Model;

namespace Telderia.Api.Parameters
{
    public class AttachDownloadParameters
    {
        public AttachDownloadParameters()
        {
            Source = DataSource.Both;
            Mode = DownloadAttachMode.Normal;
            ScaleFactor = 1.0;
        }

        public string AttachmentHost { get; set; }

        public Attach Attach { get; set; }

        public Tokens Tokens { get; set; }

        public DataSource Source { get; set; }

        public DownloadAttachMode Mode { get; set; }

        public double ScaleFactor { get; set; }
    }
}
