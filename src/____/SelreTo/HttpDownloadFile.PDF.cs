namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        public void AddPDFWaterMark(string path)
        {
        }
    }
}
