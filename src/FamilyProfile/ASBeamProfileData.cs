/*
 * Captures an Advance Steel beam's placement, profile, material and cut-backs into a BeamData
 * object when constructed, and GetObjectData then returns that same object. The beam is read only
 * at construction, so later changes to the beam are not reflected in the stored data.
 */
using System;

using ADS = Autodesk.AdvanceSteel;
using ADSCon = Autodesk.AdvanceSteel.Connection;
using ADSGeom = Autodesk.AdvanceSteel.Geometry;
using ADSProf = Autodesk.AdvanceSteel.Profiles;
using ADSModel = Autodesk.AdvanceSteel.Modelling;

using System.Linq.Expressions;

namespace Autodesk.SteelConnectionsDB.FamilyProfile
{
    internal class ASBeamProfileData : IFamilyProfileDataProvider
    {
        private BeamData _data;

        public ASBeamProfileData(ADSModel.Beam beam)
        {
            _data = new BeamData();

            ADSGeom.Point3d origin;
            ADSGeom.Vector3d xAxis, yAxis, normal;
            // Of the start coordinate system, only the normal is kept; the origin and both
            // in-plane axes are read and then ignored.
            beam.PhysCSStart.GetCoordSystem(out origin, out xAxis, out yAxis, out normal);

            ADSProf.ProfileType profType = beam.GetProfType();
            string secClass = string.Empty, secSize = string.Empty;
            profType.GetSectionClass(out secSize, out secClass);

            _data.ProfTypeInternalName = profType.InternalName;
            _data.ProfType = profType;
            _data.IsMirrored = beam.IsCrossSectionMirrored;

            _data.Normal = normal;
            _data.RefAxis = (int)beam.RefAxis;
            _data.StartPoint = beam.GetPointAtStart();
            _data.EndPoint = beam.GetPointAtEnd();
            // Note the axis mapping: the beam's offset x component is stored as the Y offset and
            // its y component as the Z offset.
            _data.OffsetOnY = beam.Offsets.x;
            _data.OffsetOnZ = beam.Offsets.y;

            _data.IsColumn = beam.Role.Contains("Column");

            _data.SectionClass = secClass;
            _data.SectionSize = profType.RunName;
            // The full name joins the section class and the run name with a fixed separator
            // string, so a consumer can split it back into both parts.
            _data.FullSectionName = secClass + "#@§@#" + profType.RunName;

            _data.Material = beam.Material;

            // Cut-backs are filled only for concrete beams; for every other beam they keep
            // whatever default BeamData gives them.
            if (beam is ADSModel.ConcreteBeam)
            {
                double startCutBack, endCutBack;
                ((ADSModel.ConcreteBeam)beam).GetLengthOffset(out startCutBack, out endCutBack);
                _data.StartCutBack = startCutBack;
                _data.EndCutBack = endCutBack;
            }
        }

        public ObjectData GetObjectData()
        {
            return _data;
        }
    }
}
