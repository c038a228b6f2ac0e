/*
 * Attaches a file on disk to an Act history record and reports success as a boolean instead of
 * throwing. The attachment is built through the framework's supplemental file manager, assigned to
 * the history and saved with Update. Each failure path logs and returns false.
 */
using System;
using System.IO;
using Act.Framework;
using Act.Framework.Histories;
using Act.Framework.SupplementalFiles;

namespace IxviVex
{
    /// <summary>
    /// ActFrameworkを使って履歴にファイルを添付できる FileAttacher クラスです。
    /// </summary>
    [Serializable]
    public class FileAttacher
    {
        /// <summary>
        /// Supplies the framework connection whose supplemental file manager creates the
        /// attachment.
        /// </summary>
        ActLibrary al;

        public bool AttachFile(History h, string attachmentFilename)
        {
            try
            {
                // A missing file returns false before any attachment object exists, so nothing
                // needs disposing.
                if (File.Exists(attachmentFilename) == false)
                {
                    Logging.WriteLine("指定されたファイルが見つかりません :" + attachmentFilename, null, true, true, false, null);
                    return false;
                }

                Attachment sf = null;

                Logging.WriteLine("ファイルの添付を開始 : " + attachmentFilename);

                // The display name drops the directory, e.g. "C:\docs\a.pdf" becomes "a.pdf".
                sf = al.actfwk.SupplementalFileManager.CreateAttachment(
                            AttachmentMate.File,
                            attachmentFilename,
                            Path.GetFileName(attachmentFilename),
                            false
                            );

                try
                {
                    h.Attachment = sf;

                    // Update runs after the assignment so that the saved history carries the new
                    // attachment.
                    h.Update();

                    Logging.WriteLine("ファイルを添付しました。ActHistory.ID = " + h.ID);

                    return true;
                }
                catch (Exception ex)
                {
                    Logging.WriteLine("添付処理で失敗したため添付をキャンセルしました : " + attachmentFilename, null, true, true, false, null);
                    Logging.WriteLine(ex, true, false);
                    // Disposes the attachment created above, since the history update did not
                    // complete.
                    sf.Dispose();
                    return false;
                }
            }
            catch (Exception e0)
            {
                // Catches failures from the existence check or attachment creation, before any
                // history change is attempted.
                Logging.WriteLine("ファイルの添付に失敗しました : " + attachmentFilename, null, true, true, false, null);
                Logging.WriteLine(e0, true, false);
                return false;
            }
        }
    }
}
