/*
 * Carries out New, Delete or Rename through the NestData object's own methods, and forwards to the
 * next handler only when that call succeeds. Message text returned by each call becomes an error
 * notification with a heading for that operation. Other operations make no call and pass through.
 * Unlike the file and JSON handlers, this one treats jobs and drawings alike.
 */
using LanvaRix.CAD.Model;

namespace ObroNex.Handler
{
    public class NestDataRequestHandler : NestDataHandler
    {
        private NestData.Operation h_operation;

        public NestDataRequestHandler(NestData.Operation operation)
        {
            h_operation = operation;
        }
        
        public override bool Execute(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            // Starts true so that operations not listed in the switch pass straight on.
            var actionStatus = true;

            switch (h_operation)
            {
                case NestData.Operation.Delete:
                    {
                        actionStatus = ActionDeleteRequest(nestData, out nMessage);
                    }
                    break;
                case NestData.Operation.Rename:
                    {
                        actionStatus = ActionRenameRequest(nestData, out nMessage);
                    }
                    break;
                case NestData.Operation.New:
                    {
                        actionStatus = ActionNewRequest(nestData, out nMessage);
                    }
                    break;
            }
            
            if (actionStatus)
            {
                if (Next == null) return true;
                // When the next handler runs, its out value replaces any message built here.
                return Next.Execute(nestData, out nMessage);
            }

            return false;
        }

        private bool ActionNewRequest(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            string message;
            var created = nestData.New(out message);
            // Returned text becomes an error notification whatever the result, so a successful
            // call can still carry a message when it is the last handler.
            if (!string.IsNullOrEmpty(message))
                nMessage = new NestMessage("创建失败！",
                        NestMessage.MessageType.Notifaction,
                            NestMessage.MessageStatus.Error,
                                message);
            return created;
        }

        private bool ActionDeleteRequest(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            string message;
            var deleted = nestData.Delete(out message);
            if (!string.IsNullOrEmpty(message))
                nMessage = new NestMessage("删除失败！",
                        NestMessage.MessageType.Notifaction,
                            NestMessage.MessageStatus.Error,
                                message);
            return deleted;
        }

        private bool ActionRenameRequest(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;
            string message;
            // The current Name is sent as the new name, so Name must already hold the new value.
            var renamed = nestData.Rename(nestData.Name, out message);
            if (!string.IsNullOrEmpty(message))
                nMessage = new NestMessage("重命名失败！",
                        NestMessage.MessageType.Notifaction,
                            NestMessage.MessageStatus.Error,
                                message);
            return renamed;
        }
    }
}
