/*
 * Tests RegenJob.Visit, which runs the regeneration walk from one steel object with a given reason
 * and returns the dependents it queued, with their reasons, plus the visited object's RegenInfo.
 * Passing an earlier RegenInfo back in shows which reasons the object has already handled, and
 * passing a support set turns on gathering of support-only objects.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.SteelConnectionsDB.Worksharing;
using Example;
using Xunit;
using Reason = Autodesk.SteelConnectionsDB.Worksharing.RegenInfo.eRegenReason;

public class RegenTests
{
	[Fact]
	public void AnErasedBeamQueuesItsFeaturesAndJointsAsErasedAndItsBoltsAsHardChangeOnce()
	{
		HostModel a = HostModel.Build();
		(Dictionary<Guid, Reason> queued, RegenInfo info) = RegenJob.Visit(a, a.Column, Reason.kErased);

		Assert.Equal(new Dictionary<Guid, Reason>
		{
			[a.ColumnHole.GetUniqueId()] = Reason.kErased,
			[a.Joint.GetUniqueId()] = Reason.kErased,
			[a.Bolts.GetUniqueId()] = Reason.kHardChange,
		}, queued);
		Assert.Equal(queued, info.Children);
		// kAll after an erase means the column has taken every reason, so revisiting it with
		// kHardChange queues nothing.
		Assert.Equal(Reason.kAll, info._reason);

		Assert.Empty(RegenJob.Visit(a, a.Column, Reason.kHardChange, null, info).queued);
	}

	[Fact]
	public void AJointErasedAndAJointChangedQueueTheSameObjectsWithDifferentFlags()
	{
		HostModel a = HostModel.Build();
		(Dictionary<Guid, Reason> erased, RegenInfo erasedInfo) = RegenJob.Visit(a, a.Joint, Reason.kErased);
		(Dictionary<Guid, Reason> changed, RegenInfo changedInfo) = RegenJob.Visit(a, a.Joint, Reason.kHardChange);

		Dictionary<Guid, Reason> expected = new()
		{
			[a.EndPlate.GetUniqueId()] = Reason.kErased,
			[a.Bolts.GetUniqueId()] = Reason.kErased,
			[a.Column.GetUniqueId()] = Reason.kHardFeatureChanged,
			[a.Rafter.GetUniqueId()] = Reason.kHardFeatureChanged,
		};
		Assert.Equal(expected, erased);
		Assert.Equal(expected, changed);
		Assert.Equal(Reason.kAll, erasedInfo._reason);
		// A hard change records only the hard change, notify and support flags, so the erase visit
		// below still finds kErased unrecorded and queues again.
		Assert.Equal(Reason.kHardChange | Reason.kNotify | Reason.kSupport, changedInfo._reason);
		Assert.NotEmpty(RegenJob.Visit(a, a.Joint, Reason.kErased, null, changedInfo).queued);
	}

	[Fact]
	public void AFoldedPlateQueuesItsFoldRelationsAndReachesThePlateFlags()
	{
		HostModel a = HostModel.Build();
		(_, FoldedPlate folded, PlateFoldRelation fold) = RegenJob.AddWeldAndFoldedPlate(a);
		(Dictionary<Guid, Reason> queued, RegenInfo info) = RegenJob.Visit(a, folded, Reason.kHardChange);

		Assert.Equal(new Dictionary<Guid, Reason> { [fold.GetUniqueId()] = Reason.kHardChange }, queued);
		// The fold visit leaves every flag except kErased set on the folded plate.
		Assert.Equal(Reason.kAll & ~Reason.kErased, info._reason);
	}

	[Fact]
	public void ANotifiedWeldGathersItsConnectedObjectsAsSupportOnlyWithASupportSet()
	{
		HostModel a = HostModel.Build();
		(WeldPattern welds, _, _) = RegenJob.AddWeldAndFoldedPlate(a);

		// With a support set passed, the weld's connected end plate and rafter are queued as
		// kSupport; without one, only the joint's notification is queued.
		Assert.Equal(new Dictionary<Guid, Reason>
		{
			[a.Joint.GetUniqueId()] = Reason.kNotify,
			[a.EndPlate.GetUniqueId()] = Reason.kSupport,
			[a.Rafter.GetUniqueId()] = Reason.kSupport,
		}, RegenJob.Visit(a, welds, Reason.kNotify, new HashSet<Guid>()).queued);
		Assert.Equal(new Dictionary<Guid, Reason> { [a.Joint.GetUniqueId()] = Reason.kNotify }, RegenJob.Visit(a, welds, Reason.kNotify).queued);
	}

	[Fact]
	public void ChangedBoltsQueueTheirHolesAndAnErasedHoleErasesItsBolts()
	{
		HostModel a = HostModel.Build();

		// Changed bolts mark the holed parts as weak feature changes and the holes as hard
		// changes, and notify the joint.
		Assert.Equal(new Dictionary<Guid, Reason>
		{
			[a.EndPlate.GetUniqueId()] = Reason.kWeakFeatureChanged,
			[a.Column.GetUniqueId()] = Reason.kWeakFeatureChanged,
			[a.PlateHole.GetUniqueId()] = Reason.kHardChange,
			[a.ColumnHole.GetUniqueId()] = Reason.kHardChange,
			[a.Joint.GetUniqueId()] = Reason.kNotify,
		}, RegenJob.Visit(a, a.Bolts, Reason.kHardChange).queued);
		// Erasing a hole downgrades its plate to a weak feature change and erases the bolts tied
		// to it.
		Assert.Equal(new Dictionary<Guid, Reason>
		{
			[a.EndPlate.GetUniqueId()] = Reason.kWeakFeatureChanged,
			[a.Bolts.GetUniqueId()] = Reason.kErased,
		}, RegenJob.Visit(a, a.PlateHole, Reason.kErased).queued);
	}
}
