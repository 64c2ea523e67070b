/*
 * Checks that ASBeamProfileData copies a beam's profile, placement, orientation and material when
 * GetObjectData runs, and that a concrete beam also gives its start and end length offsets as cut
 * backs.
 */
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.SteelConnectionsDB.FamilyProfile;
using Example;
using Xunit;

public class BeamProfileTests
{
	[Fact]
	public void ABeamsProfileDataIsCopiedOnceFromTheBeam()
	{
		HostModel a = HostModel.Build();
		BeamData data = (BeamData)new ASBeamProfileData(a.Column).GetObjectData();
		// Role and offsets change only after the copy, yet the assertions below still see offsets
		// 10 and 20 and a column, so the data does not read the beam again.
		a.Column.Role = "Beam";
		a.Column.Offsets = new Vector2d(0, 0);

		Assert.Equal(("HEA", "HEA200", "HEA#@§@#HEA200", "HEA200"), (data.SectionClass, data.SectionSize, data.FullSectionName, data.ProfTypeInternalName));
		Assert.Equal((10.0, 20.0), (data.OffsetOnY, data.OffsetOnZ));
		Assert.Equal(new Vector3d(0, 1, 0), data.Normal);
		Assert.True(data.IsColumn);
		Assert.True(data.IsMirrored);
		Assert.Equal((1, a.Metal.UniqueId), (data.RefAxis, data.Material));
		Assert.Equal(new Point3d(0, 0, 3000), data.EndPoint);
		Assert.Equal((0.0, 0.0), (data.StartCutBack, data.EndCutBack));

		BeamData rafter = (BeamData)new ASBeamProfileData(a.Rafter).GetObjectData();
		// The rafter's profile is HostModel's welded I, so ProfType is that same instance, and its
		// full name joins class and size with the separator HEA uses.
		Assert.Equal(("I 400x200", "Welded I#@§@#I 400x200"), (rafter.SectionSize, rafter.FullSectionName));
		Assert.Equal(new Point3d(0, 0, 3000), rafter.StartPoint);
		Assert.Same(HostModel.WeldedI, rafter.ProfType);
	}

	[Fact]
	public void AConcreteBeamAlsoGivesItsCutBacks()
	{
		HostModel a = HostModel.Build();
		ConcreteBeam beam = BeamProfileJob.AddConcreteBeam(a);
		BeamData data = (BeamData)new ASBeamProfileData(beam).GetObjectData();

		Assert.Equal((50.0, 75.0), (data.StartCutBack, data.EndCutBack));
		Assert.False(data.IsColumn);
	}
}
