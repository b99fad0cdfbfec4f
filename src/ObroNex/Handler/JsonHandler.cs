/*
 * Keeps the local JSON record store in step with a drawing operation, as one link of a handler
 * chain. The operation given at construction picks add, update or delete on
 * DrawingJsonManager.Default, and only a successful store call passes the data to the next
 * handler. Jobs are not stored and pass straight through.
 */
using LanvaRix.CAD;
using LanvaRix.CAD.Model;

namespace ObroNex.Handler
{
    public class JsonHandler : NestDataHandler
    {
        private NestData.Operation h_operation;

        public JsonHandler(NestData.Operation operation)
        {
            h_operation = operation;
        }
        
        public override bool Execute(NestData nestData, out NestMessage nMessage)
        {
            nMessage = null;

            if (nestData is Job)
            {
                if (Next == null) return true;
                return Next.Execute(nestData, out nMessage);
            }
            
            bool actionStatus;

            var drawing = nestData as Drawing;
            drawing.Name = nestData.Name;

            // Rename and Load update the existing record, New and BlockUpload add one, and Delete
            // removes it by AnyGuid. Other operations leave the store alone.
            switch (h_operation)
            {
                case NestData.Operation.Delete:
                    {
                        actionStatus = DrawingJsonManager.Default.Delete(drawing.AnyGuid);
                    }
                    break;
                case NestData.Operation.Rename:
                    {
                        actionStatus = DrawingJsonManager.Default.Update(drawing);
                    }
                    break;
                case NestData.Operation.Load:
                    {
                        actionStatus = DrawingJsonManager.Default.Update(drawing);
                    }
                    break;
                case NestData.Operation.New:
                    {
                        actionStatus = DrawingJsonManager.Default.Add(drawing);
                    }
                    break;
                case NestData.Operation.BlockUpload:
                    {
                        actionStatus = DrawingJsonManager.Default.Add(drawing);
                    }
                    break;
                default:
                    {
                        actionStatus = true;
                    }
                    break;
            }

            if (actionStatus)
            {
                if (Next == null) return true;
                return Next.Execute(nestData, out nMessage);
            }

            // A failed store call stops the chain with nMessage still null, so no text reaches the
            // caller.
            return false;
        }

        
    }
}
