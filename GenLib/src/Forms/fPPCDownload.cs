namespace GenLib.Forms
{
    /// <summary>
    /// The download notice on a Pocket PC, shown over its parent form.
    /// </summary>
    public class fPPCDownload : fWCEDownload
    {
        public GenLib.UI.PPCForm PPCForm { get; set; }
    }
}
