/*
 * A MemoryMappedService entry with the fixed name IMSERVER_STATE that is never launched itself:
 * Start throws NotSupportedException, ServiceMapName returns the base value unchanged, and Stop
 * only sets Operation to NetRestart.
 */
using System;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;

namespace VALRELIO.Services.AccessGate.ServiceImp.ValrelioService
{
    public  class ImServerState : MemoryMappedService
    {
        public ImServerState(MemoryMappedAppService memoryMappedAppService, int platId , string platCode)
            : base(memoryMappedAppService, platId, platCode)
        {
        }

        /// <summary>
        /// Fixed name that overrides the base class's ServiceName.
        /// </summary>
        public override string ServiceName
        {
            get { return "IMSERVER_STATE"; }
        }

        public override string ServiceMapName
        {
            get
            {
                return base.ServiceMapName;
            }
        }

        protected override void Start()
        {
            throw new NotSupportedException();
        }

        protected override void Stop()
        {
            Operation = OperationBehave.NetRestart;
        }

      
    }
}
