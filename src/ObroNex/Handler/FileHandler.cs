/*
 * Performs the file-side step of a drawing operation as one link in a handler chain. The operation
 * fixed at construction picks which DrawingProcessor call runs on the incoming drawing, and on
 * success the same data goes on to the next handler. Jobs skip the file work and pass straight
 * through. For Load and New, the class subscribes its own close and command-ended handlers to the
 * opened document. Those handlers fire after Execute has returned and read the drawing field,
 * which each non-job Execute overwrites.
 */
using Autodesk.AutoCAD.ApplicationServices;
using LanvaRix.CAD;
using LanvaRix.CAD.Model;
using ObroNex.Processor;
using System;
using System.Windows;

namespace ObroNex.Handler
{
    public class FileHandler : NestDataHandler
    {
        /// <summary>
        /// Fixed for the life of the handler; selects the branch of the switch on every call.
        /// </summary>
        private NestData.Operation h_operation;

        /// <summary>
        /// Set on every non-job Execute. The document event handlers read it later, so they act on
        /// the drawing most recently passed to this instance.
        /// </summary>
        private Drawing drawing;
        public FileHandler(NestData.Operation operation)
        {
            h_operation = operation;
        }
        
        /// <summary>
        /// Returns true only when this step and every later handler succeed; nMessage carries the
        /// first failure's text, or whatever the next handler reports.
        /// </summary>
        public override bool Execute(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            var message = "";
            try
            {
                if (nestData is Job)
                {
                    // With no next handler, a job ends the chain successfully.
                    if (Next == null) return true;
                    return Next.Execute(nestData, out nMessage);
                }

                // Any data that is not a Job is taken as a Drawing. Any other type gives null, the
                // next line throws, and the catch turns that into an error message.
                drawing = nestData as Drawing;
                drawing.Name = nestData.Name;
                bool actionStatus;

                // A fresh processor is built for each call around the current drawing.
                var drawingProcessor = new DrawingProcessor(drawing);
                switch (h_operation)
                {
                    case NestData.Operation.Delete:
                        {
                            actionStatus = drawingProcessor.Delete(out message);
                        }
                        break;
                    case NestData.Operation.Load:
                        {
                            // Both listeners are attached: the close handler offers an upload, and
                            // the command listener records saves in the JSON store.
                            actionStatus = drawingProcessor.Load(DocBeginClose, DocCommandEndListener, out message);
                        }
                        break;
                    case NestData.Operation.LoadReadOnly:
                        {

                            // No command listener is passed, so saves of a read-only document are
                            // not written back to the JSON record.
                            actionStatus = drawingProcessor.Load(DocBeginClose, null, out message);
                        }
                        break;
                    case NestData.Operation.Upload:
                        {
                            // The upload only starts here and runs in the background, so true
                            // means started, not finished. Later failures are shown by the
                            // processor itself.
                            drawingProcessor.UploadAsync();
                            actionStatus = true;
                        }
                        break;
                    case NestData.Operation.New:
                        {
                            actionStatus = drawingProcessor.New(DocBeginClose, DocCommandEndListener, out message);
                        }
                        break;
                    case NestData.Operation.Rename:
                        {
                            // The name already on the data is the new name, so it must be set
                            // before the chain runs.
                            actionStatus = drawingProcessor.Rename(nestData.Name, out message);
                        }
                        break;

                    case NestData.Operation.BlockUpload:
                        {
                            // A missing selection throws inside BlockUpload and ends up in the
                            // catch below as an error message.
                            actionStatus = drawingProcessor.BlockUpload();
                        }
                        break;
                    default:
                        {
                            // Operations with no file work pass through as successful.
                            actionStatus = true;
                        }
                        break;
                }

                if (actionStatus)
                {
                    if (Next == null) return true;
                    return Next.Execute(nestData, out nMessage);
                }
                // A failure with no message text returns false with nMessage left null.
                if (!string.IsNullOrEmpty(message))
                    nMessage = new NestMessage("",
                            NestMessage.MessageType.Notifaction,
                                NestMessage.MessageStatus.Error,
                                    message);
                return false;
            }
            catch (Exception e)
            {
                // Any exception stops the chain and becomes an error notification carrying the
                // exception text.
                nMessage = new NestMessage("",
                           NestMessage.MessageType.Notifaction,
                               NestMessage.MessageStatus.Error,
                                   e.Message);
                return false;
            }
        }

        
        /// <summary>
        /// Runs when AutoCAD starts closing a document opened by Load or New. It offers an upload
        /// only for a writable, unhandled drawing that has a record in the JSON store.
        /// </summary>
        private void DocBeginClose(object senderObj, DocumentBeginCloseEventArgs docBegClsEvtArgs)
        {

            // This is cleared first, so the drawing counts as closed even when the method returns
            // early below; only a vetoed close keeps it loaded.
            drawing.IsLoading = false;
            Document document = senderObj as Document;
            if (document != null && document.IsReadOnly)
            {
                return;
            }

            // 工件只能在只读模式下打开
            if (drawing.HandleStatus != (int)NestData.HandleStatus.UnHandle)
            {
                return;
            }

            // A drawing with no local record closes without a prompt.
            var drawingRecord = DrawingJsonManager.Default.FindByGuid(drawing.AnyGuid);
            if (drawingRecord == null)
            {
                return;
            }



            // A Yes/No prompt about uploading; any answer other than Yes lets the close go ahead
            // without uploading.
            var dialogResult = System.Windows.Forms.MessageBox.Show("是否上传到云排样？", "关闭", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (dialogResult != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            // When HasActivateDocumentChanged reports true, the user is asked to save first.
            // IsLoading is restored because it was cleared above, and Veto cancels the close, so
            // the document stays open.
            if (Drawing.HasActivateDocumentChanged())
            {
                System.Windows.Forms.MessageBox.Show("请先保存图纸再上传！", "云排样",
                             System.Windows.Forms.MessageBoxButtons.OK,
                                 System.Windows.Forms.MessageBoxIcon.Hand);
                drawing.IsLoading = true;
                docBegClsEvtArgs.Veto();
                return;
            }

            NestMessage nMessage;
            // The upload runs through a new executor for the Upload operation; its message is
            // shown only when the upload reports failure.
            var executor = new NestDataOperationExector(drawing, NestData.Operation.Upload);
            var uploaded = executor.Execute(out nMessage);
            if (!uploaded && nMessage != null)
                nMessage.Show();
        }

        /// <summary>
        /// Called after every command in the subscribed document; only QSAVE is acted on.
        /// </summary>
        private void DocCommandEndListener(object sender, CommandEventArgs e)
        {
            // file save
            if (e.GlobalCommandName == "QSAVE")
            {
                Document document = sender as Document;
                // For a saved document, Name is the full file path. The extension is its last four
                // characters, e.g. "C:\\cache\\part.dwg" gives ".dwg", which fits three-letter
                // extensions such as .dwg and .dxf.
                drawing.LocalFilePath = document.Name;
                drawing.Extension = drawing.LocalFilePath.Substring(drawing.LocalFilePath.Length - 4, 4);
                //更新记录
                DrawingJsonManager.Default.Update(drawing);
            }
        }
    }
}
