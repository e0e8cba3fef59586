/*
 * Declares three enumerations used by the core: log severity levels, revert modes, and the named
 * workspace commands.
 */
namespace Mirara.Core; public enum LogLevel{Message,Command,Warning,Error}
public enum RevertMode{Restore,KeepAddedFiles,DeleteLocalFiles}
public enum WorkspaceCommand{OpenFile,Always,Connected,Repository,Workspace,Local,Administrator,Maintainer,
Checkout,Unlock,Sync,SyncAll,Add,Delete,Revert,Submit,Shelve,Unshelve,NewChange,Change,DeleteChange,
DiffHave,DiffHead,HistoryFile,SelectFiles,LocalFiles,Verify,Reconcile,GetRevision,MoveFiles,
BranchFiles,BranchFromStream,Resolve,Merge,Undo}
