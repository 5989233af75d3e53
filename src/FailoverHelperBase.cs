/*
 * Declares the abstract contract for volume failover work against FlashArray REST model types,
 * plus an enum of failover outcomes. It holds no state and no code of its own: each operation is
 * an abstract method that a subclass must implement. Outcomes come back in three forms: a bare
 * FailoverResult, a bool, or a Tuple that pairs a FailoverResult with a Volume.
 */
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Model;
using System;
using System.Collections.Generic;


namespace SelsaVio
{
	/// <summary>
	/// Has no fields or constructor, so a subclass implementing every abstract member carries all
	/// behaviour and state.
	/// </summary>
	public abstract class FailoverHelperBase
	{
		/// <summary>
		/// Members have no explicit values, so they number from zero in declaration order; Success
		/// is 0 and is the enum's default value, and inserting a member shifts every later number.
		/// </summary>
		public enum FailoverResult
		{
			Success,
			SuccessWithExistingVolume,
			SuccessWithFailedConnection,
			TestFailoverVolumeExists,
			VolumeCreationFailed,
			VolumeNotDisconnected,
			CannotFindSnapshot,
			CannotGetStretchedVolume,
			PodIsStretched,
			SuccessWithoutAppendingFailoverSuffix,
			TargetPodAlreadyPromotedButNotInFailoverState,
			LocalArrayIsNotActiveDRPod,
			SuccessWithAlreadyPromotedTargetPod,
			CannotFindTargetGroup,
			FailedToPromoteTargetPod,
			SuccessWithFailedTagging,
			CannotFindVolume,
			CannotGetReplicaLinkRPO,
			FoundNonTargetDeviceVolumesInTargetPod,
			AsyncVolumeExceedsCharacterLimit,
			SyncVolumeExceedsCharacterLimit,
			FailedToDisconnectStretchedVolumeOnProtectedSite,
		}

		public abstract Dictionary<string, List<Host>> MapAccessGroupToHosts(
			SRMCommand command,
			LogicalArray localArray,
			Dictionary<string, List<StoragePort>> accessGroups);

		public abstract Dictionary<string, VolumeSnapshot> GetVolumeSnapshotsToBeRecovered(
			SRMCommand command,
			HashSet<string> targetVolumes,
			LogicalArray localArray);

		/// <summary>
		/// Item1 carries the outcome and Item2 the volume, so callers read both parts of the Tuple.
		/// </summary>
		public abstract Tuple<FailoverResult, Volume> FailoverVolume(
			SRMCommand command,
			string volumeName,
			bool isTest,
			string suffix,
			LogicalArray localArray,
			Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot);

		public abstract bool DisconnectVolume(
			SRMCommand command,
			LogicalArray localArray,
			Volume volume);

		public abstract bool ConnectVolumeToAccessGroup(
			SRMCommand command,
			string volumeName,
			Volume failedOverVolume,
			bool connectToHostGroup,
			LogicalArray localArray,
			Dictionary<string, HashSet<string>> deviceToAccessGroupMap,
			Dictionary<string, List<Host>> accessGroupToHostMap);

		public abstract Dictionary<string, PhysicalArray> GetPodArraysOnPeerSiteOfStretchVolumes(LogicalArray localArray, HashSet<string> stretchVolumes,
			Dictionary<string, PhysicalArray> idToArrayMap, List<LogicalArray> detectedLocalArrays);

		/// <summary>
		/// Unlike the Tuple-returning members, this reports only a FailoverResult and returns no
		/// Volume.
		/// </summary>
		public abstract FailoverResult TagAndDisconnectStretchedVolumeFromArray(
			SRMCommand command,
			string volumeName,
			PhysicalArray array);

		public abstract Tuple<FailoverResult, Volume> ConnectStretchedVolume(
			SRMCommand command,
			LogicalArray localArray,
			string volumeName,
			Dictionary<string, HashSet<string>> deviceToAccessGroupMap,
			Dictionary<string, List<Host>> accessGroupToHostMap,
			bool isTest);

		public abstract bool TagVolumesForFailover(
			SRMCommand command,
			PodLogicalArray activeDRPod,
			bool isTestFailover,
			List<string> volumeNames);

		/// <summary>
		/// The nullable DateTime return lets an implementation report that it has no recovery
		/// point.
		/// </summary>
		public abstract DateTime? GetRecoveryPoint(SRMCommand command, PodLogicalArray podLocalArray);

		public abstract List<string> GetNonTargetDeviceVolumesOfPod(
			SRMCommand command,
			PodLogicalArray pod,
			List<string> targetDevices);

		public abstract string GetVolumeNamesAsList(List<string> volumeNames, int howMany);
	}
}
