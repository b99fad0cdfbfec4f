using LanvaRix.CAD.Model;

namespace ObroNex.Handler
{
    /// <summary>
    /// Runs one operation on a job or drawing through the chain StatusFilter, NestDataRequestHandler, JsonHandler,
    /// FileHandler: the state checks, the cloud request, the local record, then the files and documents.
    /// </summary>
    public class NestDataOperationExector
    {
        private readonly NestData _data;
        private readonly NestDataHandler _chain;

        public NestDataOperationExector(NestData data, NestData.Operation operation)
        {
            _data = data;
            _chain = new StatusFilter(operation)
            {
                Next = new NestDataRequestHandler(operation)
                {
                    Next = new JsonHandler(operation)
                    {
                        Next = new FileHandler(operation)
                    }
                }
            };
        }

        /// <summary>
        /// False when a step refused or failed; message then holds what to show, if anything.
        /// </summary>
        public bool Execute(out NestMessage message)
        {
            return _chain.Execute(_data, out message);
        }
    }
}
