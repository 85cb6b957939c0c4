namespace SelreTo
{
    //同步上传的进度和控制参数
    public class UploadAgrs
    {
        public long totalBytes;
        public long bytesSent;
        public long currentSize;
        public bool isCancel;
        public bool isSuspend;
    }
}
