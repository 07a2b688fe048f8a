/*
 * Declares the update state values and the callback signatures for reporting update start and end,
 * download status changes with a failure count and end flag, and progress with current and total
 * sizes.
 */
using System;
using DSS.DSSLogger;

namespace DSS.UpdateManagerLibrary
{
    ///<summary>モジュールの更新状態</summary>
    public enum ModuleStatus
    {
        /// <summary>
        /// None is the value 0, so an unassigned ModuleStatus field or a default(ModuleStatus)
        /// reads as None.
        /// </summary>
        None,
        Downloading,
        Failed,
        Completed,
        Suspended,
    };

    ///<summary>ユーザーが更新を開始する時に呼び出し</summary>
    public delegate void UpdateBeginEventHandler(ModuleInformation info, string restartPath);
    ///<summary>ユーザーが更新を終了した時に呼び出し</summary>
    public delegate void UpdateEndEventHandler(ModuleInformation info, string restartPath, int exitCode);
    ///<summary>ダウンロード開始、またはダウンロード終了時に呼び出し。</summary>
    public delegate void StatusChangedEventHandler(ModuleInformation info, ModuleStatus status, int failCount, Boolean end);
    ///<summary>ダウンロード経過無事に呼び出し。</summary>
    public delegate void InProgressEventHandler(ModuleInformation info, Int32 progress, long curSize, long totalSize);
}
