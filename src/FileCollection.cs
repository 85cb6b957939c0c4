using System.Collections.ObjectModel;
using System.Linq;

namespace SelreTo
{
    /// <summary>
    /// ObservableCollection raises change notifications when attachments are added or removed;
    /// IMGCount is stored alongside the list.
    /// </summary>
    public class FileCollection : ObservableCollection<IndiFileInfo>
    {
        public int IMGCount { get; set; }

        //按附件Unid查找，找不到时按原Unid查找
        public IndiFileInfo getFileByUnid(string unid)
        {
            // Two passes, so a match on the current Unid anywhere in the list beats an earlier
            // item whose OldUnid matches. Returns null when neither matches.
            foreach (IndiFileInfo item in this)
            {
                if (item.Unid == unid)
                    return item;
            }
            foreach (IndiFileInfo item in this)
            {
                // Items with no OldUnid are skipped, so they are never matched through this field.
                if (!string.IsNullOrEmpty(item.OldUnid) && item.OldUnid == unid)
                    return item;
            }
            return null;
        }

        //逐个上传未完成的附件，上一个读取到docunid后再上传下一个
        public void UploadFiles(ControlObject co)
        {
            // Iterates a ToList snapshot, so the collection can change during an upload without
            // breaking the enumeration.
            foreach (IndiFileInfo file in this.ToList())
            {
                if (file.Completed != 0)
                    continue;
                // Reset before each upload. The upload call must set it back to true before the
                // next file may start. Otherwise the loop stops and the remaining files wait for a
                // later call.
                co.canuploadnext = false;
                file.Uploading = true;
                if (!string.IsNullOrEmpty(co.GRCUploadUrl))
                    file.Upload(co);
                else
                    file.dominoUpload(co);
                if (!co.canuploadnext)
                {
                    IndiDocXServer.m_CreateDebugLogTxt("附件上传未完成，停止上传=" + file.FileName, true);
                    break;
                }
            }
        }
    }
}
