/*
 * Defines the numeric result codes as an enum whose values are all written out explicitly. Success
 * is zero and one warning sits at 500, while every other member lies from 1001 upward, with
 * warning and error members mixed in the same range rather than split into separate bands.
 */
using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    public enum CustomCode
    {
        /// <summary>
        /// Zero is also the enum's default value, so an uninitialized CustomCode field reads as
        /// Success.
        /// </summary>
        Success = 0,
        /// <summary>
        /// This is the only member between zero and 1001; every other non-success member is 1001 or
        /// higher.
        /// </summary>
        WarningSyncInProgress = 500,
        /// <summary>
        /// Each value is assigned by hand, so reordering or inserting members changes no existing
        /// number, and a new member needs its own unused value.
        /// </summary>
        ErrorUnhandledException = 1001,
        ErrorUnknownCommand = 1002,
        ErrorPureException = 1003,
        ErrorArrayUnreachable = 1004,
        ErrorArrayUnauthorized = 1005,
        ErrorArrayIdNotAvailable = 1006,
        ErrorArrayIDMissing = 1007,
        ErrorBadArrayPair = 1008,
        ErrorVolumeNotInPGroup = 1009,
        ErrorCannotFindSyncStatus = 1010,
        ErrorCannotFindSnapshot = 1011,
        ErrorCannotFindVolume = 1012,
        ErrorTestFailoverStartInProgress = 1013,
        ErrorVolumeConnectionFailed = 1014,
        /// <summary>
        /// Warning members share the 1000-and-up range with error members, so a code's kind cannot
        /// be told from its numeric range alone.
        /// </summary>
        WarningCannotFindPgroup = 1015,
        ErrorCannotCreatePgroup = 1016,
        WarningDeviceAlreadyFailedOver = 1017,
        WarningPrepareFailoverInProgress = 1018,
        ErrorArrayInsufficientPermissions = 1019,
        WarningHostConnectionFailed = 1020,
        ErrorCannotCreateVolume = 1021,
        /// <summary>
        /// No member has the value 1022, so casting 1022 to this enum gives a value that matches no
        /// name.
        /// </summary>
        ErrorCannotRenameVolume = 1023,
        ErrorVolumeNotDisconnected = 1024,
        ErrorCannotDeleteVolume = 1025,
        ErrorCannotSnapshotPGroup = 1026,
        ErrorEmptyOrMissingDeviceID = 1027,
        WarningAlreadyPerformedPrepareRestoreReplication = 1028,
        WarningAlreadyPerformedRestoreReplication = 1029,
        WarningAlreadyPerformedPrepareReverseReplication = 1030,
        ErrorSingleLocalArrayRequired = 1031,
        PartialSuccess = 1032, //at least one was a success but not all
        ErrorPodIsStretched = 1033,
        ErrorAsyncReplicationVolumeNameIsTooLong = 1034,
        WarningVolumeNameIsTooLongUnableToAppendSuffix = 1035,
        ErrorVolumeNameIsTooLongUnableToAppendSuffix = 1036,
        WarningOneOrMorePodArraysOffline = 1037,
        ErrorSyncReplicationVolumeNameIsTooLong = 1038,
        ErrorMultipleConsistencyOrTargetGroupsFound = 1039,
        WarningPodAlreadyDemoted = 1040,
        ErrorTargetPodIsAlreadyPromotedButNotInFailoverState = 1041,
        WarningPodAlreadyPromoted = 1042,
        ErrorConsistencyGroupMismatchOrNonActiveDRPod = 1043,
        WarningPodDemotedWithSkipQuiesce = 1044,
        ErrorFailedToDemoteSourcePod = 1045,
        ErrorMultipleDevicesInConsistencyGroup = 1046,
        ErrorTargetPodIsAlreadyPromoted = 1047,
        ErrorCannotSnapshot = 1048,
        ErrorTargetPodContainsNonTargetDeviceVolumes = 1049,
        WarningTargetPodContainsNonTargetDeviceVolumes = 1050,
        WarningAsyncReplicationVolumeNameIsTooLong = 1051,
        WarningSyncReplicationVolumeNameIsTooLong = 1052,
        ErrorTargetPodPromotedAndNotInTestFailoverState = 1053,
        WarningTargetPodDemotedAndSomeVolumesHaveConnections = 1054,
        WarningTargetPodAlreadyInTestFailoverStoppedState = 1055,
        WarningFailedToDisconnectSomeVolumesDuringTestFailoverCleanup = 1056,
        ErrorTargetPodAlreadyDemoted = 1057,
        WarningStretchedVolumeDisconnectedOnProtectedSite = 1058,
        ErrorReplicaLinkIsPaused = 1059,
        ErrorFailedToPromoteTargetPod = 1060,
        WarningFailedToTagVolumeInTargetPod = 1061,
        ErrorPurityVersionNotSupported = 1062,
        /// <summary>
        /// The highest assigned value is 1063.
        /// </summary>
        WarningActiveSnapWithSuffixPreparedForReverseFound = 1063
    }
}
