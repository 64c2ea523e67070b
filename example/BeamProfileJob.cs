/*
 * Reads BeamData through ASBeamProfileData for A's column and for a new concrete beam, then prints
 * every public property of that data, showing profile types by internal name. Each beam's role is
 * edited after the read, and the column's role is reset to "Column" at the end for the jobs that
 * follow.
 */
using System;
using System.Reflection;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.SteelConnectionsDB.FamilyProfile;

namespace Example
{
	/// <summary>Beam profile data, read the way the family-profile side reads it.</summary>
	internal static class BeamProfileJob
	{
		/// <summary>
		/// Runs 4000 along Y with length offsets 50 and 75, and its material is the concrete's
		/// element id as text, not a unique id.
		/// </summary>
		public static ConcreteBeam AddConcreteBeam(HostModel a) => HostModel.Add(a.Doc, new ConcreteBeam
		{
			ProfileName = HostModel.Hea200.InternalName, Role = "Beam", Material = a.Concrete.Id.ToString(), StartLengthOffset = 50, EndLengthOffset = 75,
			StartPoint = new Point3d(0, 0, 0), EndPoint = new Point3d(0, 4000, 0),
			PhysCSStart = new Matrix3d(new Point3d(0, 0, 0), new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0), new Vector3d(0, 0, 1)),
		});

		public static void Run(HostModel a)
		{
			Console.WriteLine("== Beam profile data ==");
			foreach (Beam beam in new[] { a.Column, AddConcreteBeam(a) })
			{
				BeamData data = (BeamData)new ASBeamProfileData(beam).GetObjectData();
				beam.Role = "edited after";
				Console.WriteLine($"  {beam.GetType().Name} {beam.GetUniqueId()} (its role edited afterwards):");
				foreach (PropertyInfo property in typeof(BeamData).GetProperties())
				{
					object value = property.GetValue(data);
					Console.WriteLine($"    {property.Name} = {(value is ProfileType profile ? profile.InternalName : value)}");
				}
			}
			a.Column.Role = "Column";
		}
	}
}
