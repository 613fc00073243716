/*
 * Records for file storage. FileStore describes a storage node with its running status, and
 * FileStorage describes a physical path with a load flag and its bound apps. FileStorageApp links
 * an app namespace to a storage through StorageId.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Services.AccessGate.ServiceInterface.Model
{
    /// <summary>
    /// 存储节点（T_TPM_FILE_STORE）
    /// </summary>
    public class FileStore
    {
        public string StoreId { get; set; }
        public string StoreAlias { get; set; }
        public string StorePath { get; set; }
        /// <summary>
        /// Uses RunningStatus, so a new FileStore reads as None, the 0 member.
        /// </summary>
        public RunningStatus Status { get; set; }
        public int IIsWebVirtualDirIndex { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime ModifyTime { get; set; }
    }

    /// <summary>
    /// 文件存储物理路径（T_FS_STORAGE）
    /// </summary>
    public class FileStorage
    {
        public string StorageId { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// 1 可负载 2 禁止负载
        /// </summary>
        public int Status { get; set; }
        public DateTime AddTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public List<FileStorageApp> StoragedApp { get; set; } = new List<FileStorageApp>();
    }

    /// <summary>
    /// 应用与文件存储的关系（T_FS_STORAGE_APP）
    /// </summary>
    public class FileStorageApp
    {
        public string AppNameSpace { get; set; }
        public string AppTitle { get; set; }
        public string StorageId { get; set; }
        /// <summary>
        /// Starts as a fresh FileStorage, so this navigation is non-null by default even when only
        /// StorageId has been filled.
        /// </summary>
        public FileStorage FileStorage { get; set; } = new FileStorage();
    }
}
