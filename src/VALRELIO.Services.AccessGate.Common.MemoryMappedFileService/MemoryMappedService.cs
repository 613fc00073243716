/*
 * Shares a small fixed-layout block of named shared memory between a controller and an application
 * service process, so either side can read the other's process id, status, requested operation,
 * last heartbeat and a status message. Each property reads or writes its slot directly in the
 * view, with no lock or caching, so every read sees the latest value written by any process that
 * opened the same map name. Subclasses supply Start and Stop. DoOperationBehaveSync calls one of
 * them, then polls Status until the other process reports the expected state or five seconds pass.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    /// <summary>
    /// 控制台向应用服务进程下达的操作
    /// </summary>
    public enum OperationBehave
    {
        None = 0,
        Startup,
        ShreadDown,
        NetRestart
    }

    /// <summary>
    /// 应用服务进程报告的状态
    /// </summary>
    public enum StatusBehave
    {
        Unknown = 0,
        Up,
        Down
    }

    /// <summary>
    /// 注册表 Services\名称 项中的应用服务配置
    /// </summary>
    public class MemoryMappedAppService
    {
        public string Name { get; set; }

        /// <summary>
        /// 启动的程序
        /// </summary>
        public string Run { get; set; }

        /// <summary>
        /// 启动参数
        /// </summary>
        public string Param { get; set; }
    }

    /// <summary>
    /// 通过命名内存映射与应用服务进程共享进程号、状态、操作和心跳的服务
    /// </summary>
    public abstract class MemoryMappedService
    {
        /// <summary>
        /// Byte layout of the map: process id, status and operation are 4-byte ints at 0, 4 and 8;
        /// the heartbeat is an 8-byte tick count filling bytes 12 to 19; the message length int
        /// sits at 20 and the UTF-8 message text starts at 24.
        /// </summary>
        private const int ProcessIdOffset = 0, StatusOffset = 4, OperationOffset = 8, ActivateOffset = 12, MsgLengthOffset = 20, MsgOffset = 24;
        private const int MsgMaxBytes = 1000;

        /// <summary>
        /// 同步操作等待应用服务进程回应的最长时间
        /// </summary>
        public static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(5);

        private readonly MemoryMappedFile _file;

        private readonly MemoryMappedViewAccessor _view;

        protected MemoryMappedService(MemoryMappedAppService memoryMappedAppService, int platId, string platCode)
        {
            MemoryMappedAppServiceConfig = memoryMappedAppService;
            PlatId = platId;
            // Capacity is 24 + 1000 = 1024 bytes. ServiceMapName is virtual and reads the config
            // and PlatId, so both must be assigned before this line. A second process with the
            // same platform and service name opens the same memory instead of creating new memory.
            _file = MemoryMappedFile.CreateOrOpen(ServiceMapName, MsgOffset + MsgMaxBytes);
            _view = _file.CreateViewAccessor();
        }

        public MemoryMappedAppService MemoryMappedAppServiceConfig { get; private set; }

        public int PlatId { get; private set; }

        public virtual string ServiceName
        {
            get { return MemoryMappedAppServiceConfig.Name; }
        }

        /// <summary>
        /// 内存映射名
        /// </summary>
        public virtual string ServiceMapName
        {
            get { return string.Format("Valrelio_{0}_{1}", PlatId, ServiceName); }
        }

        /// <summary>
        /// 应用服务进程号，未运行为 null
        /// </summary>
        public int? ProcessId
        {
            get
            {
                int id = _view.ReadInt32(ProcessIdOffset);
                // Zero is the not-running marker, so a freshly created map, whose bytes start at
                // zero, reads as null; setting null writes 0 back.
                return id == 0 ? (int?)null : id;
            }
            set { _view.Write(ProcessIdOffset, value ?? 0); }
        }

        public StatusBehave Status
        {
            get { return (StatusBehave)_view.ReadInt32(StatusOffset); }
            set { _view.Write(StatusOffset, (int)value); }
        }

        public OperationBehave Operation
        {
            get { return (OperationBehave)_view.ReadInt32(OperationOffset); }
            set { _view.Write(OperationOffset, (int)value); }
        }

        /// <summary>
        /// 最后心跳时间
        /// </summary>
        public DateTime LastActivateTime
        {
            // Stored as DateTime.Ticks; a slot never written holds 0 and reads as
            // DateTime.MinValue.
            get { return new DateTime(_view.ReadInt64(ActivateOffset)); }
            set { _view.Write(ActivateOffset, value.Ticks); }
        }

        public string StatusMsg
        {
            get
            {
                // The length slot is read first; on a new map it is 0, so the message reads as an
                // empty string.
                var bytes = new byte[_view.ReadInt32(MsgLengthOffset)];
                _view.ReadArray(MsgOffset, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            set
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
                // Text longer than 1000 UTF-8 bytes keeps only its first 1000 bytes; null is
                // stored as an empty message.
                int length = Math.Min(bytes.Length, MsgMaxBytes);
                _view.WriteArray(MsgOffset, bytes, 0, length);
                _view.Write(MsgLengthOffset, length);
            }
        }

        protected abstract void Start();

        protected abstract void Stop();

        /// <summary>
        /// 执行启动或停止，等待应用服务进程报告对应状态，超时报告 Unknown
        /// </summary>
        public void DoOperationBehaveSync(OperationBehave operation, object state, Action<object, StatusBehave> callback)
        {
            if (operation == OperationBehave.Startup)
            {
                Start();
            }
            else if (operation == OperationBehave.ShreadDown)
            {
                Stop();
            }
            // Startup waits for Up; every other operation waits for Down.
            StatusBehave expected = operation == OperationBehave.Startup ? StatusBehave.Up : StatusBehave.Down;
            DateTime deadline = DateTime.Now + OperationTimeout;
            // Polls every 100 ms on the calling thread, about 50 checks within the five-second
            // timeout, so the caller is blocked until the status matches or time runs out.
            while (Status != expected && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            // Status is read once more here, so a state reached just after the deadline still
            // counts as success.
            callback(state, Status == expected ? expected : StatusBehave.Unknown);
        }
    }
}
