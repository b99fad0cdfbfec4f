/*
 * Guards drawing and job operations before any work is done. The operation given at construction
 * picks a check, and the data goes to the next handler only when that check passes. Checks combine
 * local state (being uploaded, loaded in AutoCAD, an active document) with the handle status from
 * GetHandleStatus, where only UnHandle allows changes. A refusal returns false with a warning or,
 * for Load, an Ask message. Operations without a check pass.
 */
using LanvaRix.CAD.Model;
using System;

namespace ObroNex.Handler
{
    public class StatusFilter: NestDataHandler
    {
        private NestData.Operation h_operation;

        public StatusFilter(NestData.Operation operation)
        {
            h_operation = operation;
        }
        
        public override bool Execute(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            bool actionStatus;
            switch (h_operation)
            {
                case NestData.Operation.Rename:
                // Rename and BeforeRename share one check.
                case NestData.Operation.BeforeRename:
                    actionStatus = ActionRenameStatus(nestData, out nMessage);
                    break;
                case NestData.Operation.Upload:
                    actionStatus = ActionUploadStatus(nestData, out nMessage);
                    break;
                case NestData.Operation.Delete:
                    actionStatus = ActionDeleteStatus(nestData, out nMessage);
                    break;
                case NestData.Operation.Load:
                    actionStatus = ActionLoadStatus(nestData, out nMessage);
                    break;
                case NestData.Operation.BeforeBlockUpload:
                    actionStatus = ActionBlockUploadStatus(nestData, out nMessage);
                    break;
                default:
                    actionStatus = true;
                    break;
            }

            if (actionStatus)
            {
                if (Next == null) return true;
                return Next.Execute(nestData, out nMessage);
            }

            return false;
        }

        /// <summary>
        /// A drawing that is uploading or loaded cannot be deleted. When both hold, the loaded
        /// message is reported because it is set last. Jobs skip these local checks and go straight
        /// to the handle-status check.
        /// </summary>
        private bool ActionDeleteStatus(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            var actionStatus = true;
            if (nestData is Drawing)
            {
                var drawing = nestData as Drawing;
                if (drawing.IsUpLoading)
                {
                    actionStatus = false;
                    nMessage = new NestMessage("云排样", NestMessage.MessageType.Notifaction, NestMessage.MessageStatus.Warning, "图纸正在上传，不能删除！");
                }

                if (drawing.HasLoaded())
                {
                    actionStatus = false;
                    nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "图纸已加载，请关闭后再删除！");
                }
            }
            // The handle status is checked only after the local checks pass, and its out value
            // then replaces the null message.
            return actionStatus? ActionModifyStatus(nestData, out nMessage): actionStatus;
        }


        /// <summary>
        /// The three checks run in order and each overwrites the message, so the last failing one
        /// is reported. For example, no active document together with a changed document reports
        /// the save-first message.
        /// </summary>
        private bool ActionUploadStatus(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            var actionStatus = true;
            // MdiActiveDocument is null when no document is open in AutoCAD.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                actionStatus = false;
                nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "没有可用图纸，请先打开或创建图纸！");
            }

            if (nestData == null)
            {
                actionStatus = false;
                nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "当前图纸无法上传，请选中要上传的图形右键-云排样:上传选中图形！");
            }

            if (Drawing.HasActivateDocumentChanged())
            {
                actionStatus = false;
                nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "请先保存图纸再上传！");
            }

            return actionStatus? ActionModifyStatus(nestData, out nMessage): actionStatus;
        }
        
        /// <summary>
        /// Same pattern as the delete check: uploading or loaded drawings are refused, and jobs
        /// only get the handle-status check.
        /// </summary>
        private bool ActionRenameStatus(NestData nestData, out NestMessage nMessage)
        {
            var actionStatus = true;
            nMessage = null;
            if (nestData is Drawing)
            {
                var drawing = nestData as Drawing;

                if (drawing.IsUpLoading)
                {
                    actionStatus = false;
                    nMessage = new NestMessage("云排样", NestMessage.MessageType.Notifaction, NestMessage.MessageStatus.Warning, "图纸正在上传，不能修改名称！");
                }

                if (drawing.HasLoaded())
                {
                    actionStatus = false;
                    nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "图纸已加载，请关闭后再修改名称！");
                }
            }
            return actionStatus? ActionModifyStatus(nestData, out nMessage): actionStatus;
        }

        /// <summary>
        /// Maps the handle status to a verdict; only UnHandle passes. A status value outside the
        /// four listed fails with no message, because statusDesc stays empty.
        /// </summary>
        private bool ActionModifyStatus(NestData nestData, out NestMessage nMessage)
        {
            var statusDesc = "";
            nMessage = null;
            var actionStatus = false;
            var handleStatu = nestData.GetHandleStatus();
            switch (handleStatu)
            {
                case (int)NestData.HandleStatus.UnHandle:
                    actionStatus = true;
                    break;
                case (int)NestData.HandleStatus.Handling:
                    statusDesc = "处理中，不支持当前操作！";
                    break;
                case (int)NestData.HandleStatus.Handled:
                    statusDesc = "已处理完成，不支持当前操作！";
                    break;
                case (int)NestData.HandleStatus.Deleted:
                    statusDesc = "已删除，不支持当前操作！";
                    break;
            }

            if (!string.IsNullOrEmpty(statusDesc))
                nMessage = new NestMessage("提示",
                            NestMessage.MessageType.Notifaction, NestMessage.MessageStatus.Warning, statusDesc);


            return actionStatus;
        }


        /// <summary>
        /// Needs a Job with a nonzero Type; all three failures share one message. Unlike the other
        /// checks, this one does not look at the handle status.
        /// </summary>
        private bool ActionBlockUploadStatus(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            var actionStatus = true;
            if (nestData == null)
            {
                actionStatus = false;
            }
            else if (!(nestData is Job))
            {
                actionStatus = false;
            }
            else if (nestData.Type == 0)
            {
                actionStatus = false;
            }

            if (!actionStatus)
            {
                nMessage = new NestMessage("云排样", NestMessage.MessageType.Message, NestMessage.MessageStatus.Warning, "请先选择一个订单！");
            }

            return actionStatus;
        }

        /// <summary>
        /// Jobs always pass. A drawing passes only when it is not already loaded and is UnHandle;
        /// otherwise an Ask message names the file and asks about opening it read-only. Acting on
        /// that answer is left to the caller.
        /// </summary>
        private bool ActionLoadStatus(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;

            if (nestData is Job) return true;
            var actionStatus = false;
            string statusDesc = "";
            // Non-job data is taken as a Drawing; a null result makes the next line throw.
            var drawing = nestData as Drawing;
            drawing.Name = nestData.Name;


            // HasLoaded is checked first, so a drawing that is already open is reported as open
            // whatever its handle status.
            if (drawing.HasLoaded())
            {
                statusDesc = "已经被打开";
            }
            else
            {
                var  handleStatu = nestData.GetHandleStatus();
                switch (handleStatu)
                {
                    case (int)NestData.HandleStatus.UnHandle:
                        actionStatus = true;
                        break;
                    case (int)NestData.HandleStatus.Handling:
                        statusDesc = "处理中";
                        break;
                    case (int)NestData.HandleStatus.Handled:
                        statusDesc = "已处理完成";
                        break;
                    case (int)NestData.HandleStatus.Deleted:
                        statusDesc = "已在云排样被删除";
                        break;
                }
            }
            
            if (!string.IsNullOrEmpty(statusDesc))
            {
                // The reason is placed into a sentence after the name and extension. For example,
                // Name "part", Extension ".dwg" and status Handled give "图纸part.dwg已处理完成，…".
                statusDesc = $"图纸{drawing.Name}{drawing.Extension}{statusDesc}，是否以只读模式打开该文件？";
                nMessage = new NestMessage("云排样",
                                        NestMessage.MessageType.Message,
                                         NestMessage.MessageStatus.Ask,
                                         statusDesc);
            }


            return actionStatus;
        }
    }
}
