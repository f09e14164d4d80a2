namespace Telsavia.RevitTaskPlugins.AdminService {


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum Fault : int {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        System = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServerNotAvailable = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServerNotHost = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ListFailed = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathIsEmpty = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathDoesNotExist = 5,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathAlreadyExists = 6,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathIsTooLong = 7,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathIsAModel = 8,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PathIsNotAModel = 9,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        DestinationIsSource = 10,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        OldNameIsEmpty = 11,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        NewNameIsEmpty = 12,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnknownOption = 13,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidName = 14,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidCharacters = 15,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToGetModelDataFiles = 16,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockAlreadyLocked = 17,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockFailed = 18,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockHasLockedAncestor = 19,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockHasLockedDescendent = 20,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockLockInProgress = 21,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockPathDoesNotExist = 22,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockUnlockInProgress = 23,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockAlreadyUnlocked = 24,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockFailed = 25,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockHasLockedAncestor = 26,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockHasLockedDescendent = 27,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockLockInProgress = 28,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockPathDoesNotExist = 29,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockUnlockInProgress = 30,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockAlreadyLocked = 31,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockAlreadyUnlocked = 32,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockHasLockedAncestor = 33,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockHasLockedDescendent = 34,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockUnlockInProgress = 35,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CancelLockFailed = 36,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unsupported = 37,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ModelCorrupted = 38,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PasteOnDestinationOperationCanceled = 39,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PasteOnDestinationOperationFailed = 40,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidLockContext = 41,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UpdateLockContextNotLocked = 42,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CrossServerPasteInProgress = 43,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CrossServerPasteNotInProgress = 44,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CrossServerPasteAlreadyFailed = 45,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CrossServerPasteAlreadySucceeded = 46,
    }
}
