/*
 * Expands one changed model object into the other objects that must be regenerated with it, and
 * records each one with a reason flag. An instance holds the document, the reason the visited
 * object changed, that object's RegenInfo, a shared Guid-to-reason map of items still to process,
 * and an optional set whose presence turns on support gathering. Each visit_ override tests
 * reasons from erase downward and finds related objects through the dependency helpers. It queues
 * them through AddNewlyChangedItem, AddSupportItem or the AddDriverJointAs helpers. Most branches
 * then OR flags into the RegenInfo, and those flags make a later visit with an equal or weaker
 * reason return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Modelling = Autodesk.AdvanceSteel.Modelling;
using ConstructionTypes = Autodesk.AdvanceSteel.ConstructionTypes;
using Connection = Autodesk.AdvanceSteel.Connection;

namespace Autodesk.SteelConnectionsDB.Worksharing
{
    /// <summary>
    /// Each visit repeats one guard pattern: return if _regenInfo already carries a level, run if
    /// _regenReason asks for that level, otherwise drop to the next level. Example: with
    /// _regenInfo._reason = kHardChange and _regenReason = kNotify, both kErased tests fail, the
    /// kHardChange guard matches, and the visit returns with nothing queued. With _regenReason =
    /// kErased instead, the erase branch still runs, because it is tested before the kHardChange
    /// guard.
    /// </summary>
    class RegenClosureVisitor : Modelling.VisitorBase
    {
        #region Members

        /// <summary>
        /// Document handed to the dependency lookups; its link is also used to find the objects
        /// connected to bolt and weld patterns.
        /// </summary>
        private SteelAttDocument _att;
        /// <summary>
        /// Reason the visited object is being regenerated for; it is only read, and compared bit by
        /// bit against each level.
        /// </summary>
        private RegenInfo.eRegenReason _regenReason;
        /// <summary>
        /// Regeneration record of the visited object. Its _reason serves as the "already handled"
        /// guard and is widened by each branch that does work, and AddChild receives every queued
        /// id.
        /// </summary>
        private RegenInfo _regenInfo;
        /// <summary>
        /// Shared output: ids to regenerate next, each with the OR of every reason requested for
        /// it. The caller owns it and may already hold entries in it.
        /// </summary>
        private Dictionary<Guid, RegenInfo.eRegenReason> _newItems2Process;
        /// <summary>
        /// Only tested for null, through ShouldBuildSupport; support items are written to
        /// _newItems2Process with kSupport, not to this set.
        /// </summary>
        private HashSet<Guid> _supportItems;

        #endregion Members

        #region Properties

        /// <summary>
        /// True when the caller passed a support set. It gates the extra support lookups in the
        /// notify, feature-change and hard-change branches; the support-only branches of
        /// visit_AutoConstructionObject and visit_AtomicElement queue support items without this
        /// check.
        /// </summary>
        private bool ShouldBuildSupport
        {
            get
            {
                return this._supportItems != null;
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Stores references only and checks none of them, so newItems2Process and regenInfo must
        /// be non-null before any visit that queues an item.
        /// </summary>
        public RegenClosureVisitor(SteelAttDocument att, RegenInfo.eRegenReason rr, RegenInfo regenInfo, Dictionary<Guid, RegenInfo.eRegenReason> newItems2Process, HashSet<Guid> supportItems)
        {
            this._att = att;
            this._regenReason = rr;
            this._regenInfo = regenInfo;
            this._newItems2Process = newItems2Process;
            this._supportItems = supportItems;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Driven objects and drivers come from the full dependency lookups on the document. Erase
        /// queues driven ids as kErased, drivers as kHardFeatureChanged and the driving joint as
        /// kErased, then sets kAll. Hard change queues the same ids with the same reasons but only
        /// notifies the driving joint. Notify only notifies the driving joint and, when support is
        /// built, marks driven objects and drivers as support. Support alone marks driven ids only.
        /// </summary>
        public override void visit_AutoConstructionObject(ConstructionTypes.AutoConstructionObject obj)
        {
            // Null is a caller error: the assertion reports it and the visit returns with nothing
            // queued and no flags changed.
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            // kErased already recorded means the strongest pass has run for this object, so any
            // request is redundant.
            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            // Erase is tested before the kHardChange guard, so an erase request still runs when
            // only kHardChange has been recorded.
            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // The connection itself is erased. This includes all the features that are
                // in its definition but also the features that the autoconnect added						

                IEnumerable<Guid> driven = Utils.DependenciesUtils.GetAllDriven(obj, _att);
                foreach (Guid guid in driven)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
                // Drivers are not erased with the connection; they get kHardFeatureChanged, so
                // they are rebuilt without their removed features.
                IEnumerable<Guid> driverObjs = Utils.DependenciesUtils.GetAllDrivers(obj, _att);
                foreach (Guid guid in driverObjs)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardFeatureChanged);
                }
                AddDriverJointAsErase(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kAll; //flag to forse addin load						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                // Driven ids are queued as kErased here too, as in the erase branch; only the
                // driving joint's treatment differs, notify instead of erase.
                IEnumerable<Guid> driven = Utils.DependenciesUtils.GetAllDriven(obj, _att);
                foreach (Guid guid in driven)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
				IEnumerable<Guid> driverObjs = Utils.DependenciesUtils.GetAllDrivers(obj, _att);
				foreach (Guid guid in driverObjs)
				{
					AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardFeatureChanged);
				}
                AddDriverJointAsNotify(obj);
                // Because kHardChange is now set, any later non-erase request for this object
                // returns at the kHardChange guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport;
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kNotify) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kNotify) != 0)
            {
                // The driving joint is notified whether or not support is built; only the driven
                // and driver support lookups are gated.
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    IEnumerable<Guid> driven = Utils.DependenciesUtils.GetAllDriven(obj, _att);
                    foreach (Guid guid in driven)
                    {
                        AddSupportItem(guid);
                    }
                    IEnumerable<Guid> driverObjs = Utils.DependenciesUtils.GetAllDrivers(obj, _att);
                    foreach (Guid guid in driverObjs)
                    {
                        AddSupportItem(guid);
                    }
                }
                // After this, a later notify or support request for this object returns at the
                // kNotify guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                // Support alone reaches driven ids only, not drivers as the notify branch does.
                IEnumerable<Guid> driven = Utils.DependenciesUtils.GetAllDriven(obj, _att);
                foreach (Guid guid in driven)
                {
                    AddSupportItem(guid);
                }
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// Propagates only to the joints this element drives, all of them and not just the active
        /// ones. The levels checked are erase, hard change, hard feature change and support, with
        /// no separate notify level. Driven joints are erased on erase, hard-changed on hard change
        /// and become support on a feature change when support is built.
        /// </summary>
        public override void visit_ExternalConElement(ConstructionTypes.ExternalConElement obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // The connection itself is erased. This includes all the features that are
                // in its definition but also the features that the autoconnect added
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
                AddDriverJointAsErase(obj);
                // kErased is among the recorded flags, so every later visit of this RegenInfo
                // returns at the first guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kErased | RegenInfo.eRegenReason.kSupport;
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    // Driven joints get kHardChange here, unlike visit_AutoConstructionObject,
                    // which queues its driven ids as kErased on hard change.
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                AddDriverJointAsNotify(obj);
                // With kHardChange recorded, a later hard-feature or support request returns
                // early; a later erase request still runs.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kSupport; // flag to forse addin load, even if regen requested by native code
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
            {
                // The driving joint is notified even when support is not built.
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    HashSet<Guid> updating = new HashSet<Guid>();

                    updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                    foreach (Guid guid in updating)
                    {
                        AddSupportItem(guid);
                    }
                }
                // Only kHardFeatureChanged and kSupport are added, so a later kHardChange request
                // for this element still passes the kHardChange guard and runs.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kSupport; // flag to forse addin load, even if regen requested by native code
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                // Support alone only records the flag; nothing is queued.
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// Propagates to four groups: features found in the document, driven bolts, driven joints
        /// and driven welds. The stronger the change, the stronger the reason each group gets.
        /// Erase drops features and joints and hard-changes bolts and welds. Hard change
        /// hard-changes features, bolts and every joint. Hard feature change hard-changes features,
        /// bolts and active joints only. Welds, and passive joints in the feature case, become
        /// support only when support is built.
        /// </summary>
        public override void visit_AtomicElement(ConstructionTypes.AtomicElement obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // The connection itself is erased. This includes all the features that are
                // in its definition but also the features that the autoconnect added
                HashSet<Guid> updating = new HashSet<Guid>();

                // Features and driven joints share one set, so an id returned by both lookups is
                // queued and passed to AddChild once.
                updating.UnionWith(Utils.DependenciesUtils.GetFeatures(obj, _att));
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
                // A fresh set keeps bolts and welds apart from the erased ids, because they are
                // queued as kHardChange. An id found in both sets would end up as
                // kErased|kHardChange in _newItems2Process.
                updating = new HashSet<Guid>();
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenBolts(obj));
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenWelds(obj));
                foreach (var guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                // The driving joint is erased along with the element, resolved to the connection's
                // means when the driver is a connection.
                AddDriverJointAsErase(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kAll; //flag to forse addin load						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetFeatures(obj, _att));
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenBolts(obj));
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                AddDriverJointAsNotify(obj);
                // Welds are not hard-changed here; they are only marked as support, and only when
                // support is built.
                if (ShouldBuildSupport)
                {
                    IEnumerable<Guid> driven = Utils.DependenciesUtils.GetDrivenWelds(obj);
                    foreach (Guid guid in driven)
                    {
                        AddSupportItem(guid);
                    }
                }
                // kHardChange is recorded, so a later hard feature, weak, notify or support
                // request for this element returns at the kHardChange guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kWeakFeatureChanged | RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
            {
                // Features and bolts are hard-changed in full; joints are limited to the active
                // ones, as below.
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetFeatures(obj, _att));
                updating.UnionWith(Utils.DependenciesUtils.GetDrivenBolts(obj));
                // The true argument gives only the joints whose active input is obj. Only those
                // are rebuilt as a hard change.
                IEnumerable<Guid> activeJoints = Utils.DependenciesUtils.GetDrivenJoints(obj, true);
                updating.UnionWith(activeJoints); // avoid recalculating connections that depend on brace notches / joints
                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                // The driving joint is only notified; it is not rebuilt as a hard change.
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    IEnumerable<Guid> allJoints = Utils.DependenciesUtils.GetDrivenJoints(obj, false);
                    HashSet<Guid> passiveJoints = new HashSet<Guid>();

                    passiveJoints.UnionWith(allJoints);
                    // passiveJoints holds all driven joints minus those already queued as hard change.
                    // For example, if all joints are {A,B,C} and the hard subset is {A}, support
                    // gets {B,C}. Without this, A would also carry kSupport.
                    passiveJoints.ExceptWith(activeJoints); // remove all the items which have active such that they are not rebuilt as passive - regression

                    foreach (Guid guid in passiveJoints)
                    {
                        AddSupportItem(guid);
                    }

                    IEnumerable<Guid> welds = Utils.DependenciesUtils.GetDrivenWelds(obj);
                    foreach (Guid guid in welds)
                    {
                        AddSupportItem(guid);
                    }
                }
                // kHardChange is not recorded here, so a later hard-change request for this
                // element still runs its branch.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else
            {
                // Reaching this point means erase, hard change and hard feature change were all
                // ruled out. The assertion fires when weak changes were already recorded for this
                // RegenInfo, because this branch has no early return of its own for that case.
                SCAssert.Assert((_regenInfo._reason & RegenInfo.eRegenReason.kWeakFeatureChanged) == 0, "We are wasting time here");

                // Weak things were changed. At this point we know there is no hard change
                // so we don't have to dig too deep - more calls to regenerate everything will come
                if ((_regenReason & RegenInfo.eRegenReason.kWeakFeatureChanged) != 0 ||
                    (_regenReason & RegenInfo.eRegenReason.kNotify) != 0)
                {
                    // Weak and notify requests share this branch. Only the driving joint is queued
                    // as changed, and every dependent found by the four lookups becomes support.
                    AddDriverJointAsNotify(obj);
                    if (ShouldBuildSupport)
                    {
                        HashSet<Guid> driven = new HashSet<Guid>();

                        driven.UnionWith(Utils.DependenciesUtils.GetFeatures(obj, _att));
                        driven.UnionWith(Utils.DependenciesUtils.GetDrivenBolts(obj));
                        driven.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));
                        driven.UnionWith(Utils.DependenciesUtils.GetDrivenWelds(obj));

                        foreach (Guid guid in driven)
                        {
                            AddSupportItem(guid);
                        }
                    }
                    // kNotify is recorded, but this branch does not test it first, so a repeated
                    // weak or notify request runs again and trips the assertion above.
                    _regenInfo._reason |= RegenInfo.eRegenReason.kWeakFeatureChanged | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
                {
                    // Support alone passes support on to features only, not to bolts, joints or
                    // welds.
                    HashSet<Guid> driven = new HashSet<Guid>();

                    driven.UnionWith(Utils.DependenciesUtils.GetFeatures(obj, _att));

                    foreach (Guid guid in driven)
                    {
                        AddSupportItem(guid);
                    }
                    _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
                }

                else
                    SCAssert.Assert(false, "Unknown / unhandled regen reason");
            }
        }

        /// <summary>
        /// Follows visit_AtomicElement, but a point only drives joints, so every level propagates
        /// through GetDrivenJoints alone. Erase drops the driven joints, hard change rebuilds them,
        /// a hard feature change rebuilds only the active joints and supports the rest, and weak or
        /// notify marks all of them as support when support is built.
        /// </summary>
        public override void visit_UserDefinedPoint(Modelling.UserDefinedPoint obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // The connection itself is erased. This includes all the features that are
                // in its definition but also the features that the autoconnect added
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
                AddDriverJointAsErase(obj);
                // The driving joint of the point is erased before the flags are widened.
                _regenInfo._reason |= RegenInfo.eRegenReason.kAll; //flag to forse addin load	
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                HashSet<Guid> updating = new HashSet<Guid>();

                updating.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                AddDriverJointAsNotify(obj);
                // Recording kHardChange with the weaker levels makes any later non-erase request
                // return at the kHardChange guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kWeakFeatureChanged | RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0)
            {
                HashSet<Guid> updating = new HashSet<Guid>();

                // true restricts the lookup to joints whose active input is this point; only those
                // are hard-changed.
                IEnumerable<Guid> activeJoints = Utils.DependenciesUtils.GetDrivenJoints(obj, true);

                updating.UnionWith(activeJoints); // avoid recalculating connections that depend on brace notches / joints

                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    IEnumerable<Guid> allJoints = Utils.DependenciesUtils.GetDrivenJoints(obj, false);
                    HashSet<Guid> passiveJoints = new HashSet<Guid>();

                    passiveJoints.UnionWith(allJoints);
                    // Example: driven joints {J1, J2} with J2 active gives support to J1 alone,
                    // because J2 is already queued as kHardChange.
                    passiveJoints.ExceptWith(activeJoints); // remove all the items which have active such that they are not rebuilt as passive - regression
                    foreach (Guid guid in passiveJoints)
                    {
                        AddSupportItem(guid);
                    }
                }
                // kHardChange is left unset, so a later hard-change request for this point still
                // runs.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardFeatureChanged | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load						
            }
            else
            {
                SCAssert.Assert((_regenInfo._reason & RegenInfo.eRegenReason.kWeakFeatureChanged) == 0, "We are wasting time here");

                // Weak things were changed. At this point we know there is no hard change
                // so we don't have to dig too deep - more calls to regenerate everything will come
                if ((_regenReason & RegenInfo.eRegenReason.kWeakFeatureChanged) != 0 ||
                    (_regenReason & RegenInfo.eRegenReason.kNotify) != 0)
                {
                    // Only the driving joint is queued as changed; the driven joints become
                    // support when support is built.
                    AddDriverJointAsNotify(obj);
                    if (ShouldBuildSupport)
                    {
                        HashSet<Guid> driven = new HashSet<Guid>();

                        driven.UnionWith(Utils.DependenciesUtils.GetDrivenJoints(obj, false));

                        foreach (Guid guid in driven)
                        {
                            AddSupportItem(guid);
                        }
                    }
                    _regenInfo._reason |= RegenInfo.eRegenReason.kWeakFeatureChanged | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
                {
                    // Nothing is queued for a point on support alone.
                    _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
                }
                else
                    SCAssert.Assert(false, "Unknown / unhandled regen reason");
            }
        }

        /// <summary>
        /// Collects the fold relation ids before any guard, then forwards the plate's reason to
        /// each relation. Erase and hard change keep their strength, and the feature and notify
        /// levels all become kNotify. Unlike the other visits, it has no null check and ORs no
        /// flags into _regenInfo itself, then continues with visit_Plate.
        /// </summary>
        public override void visit_FoldedPlate(Modelling.FoldedPlate obj)
        {
            HashSet<Guid> updating = new HashSet<Guid>();
            // The relations are read even when a guard below returns early; obj must be non-null
            // here.
            var relations = obj.GetAllFoldRelations();

            // Each relation is keyed by its unique id; the set removes repeats.
            updating.UnionWith(relations.Select(x => x.GetUniqueId()));

            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0 ||
                     (_regenInfo._reason & RegenInfo.eRegenReason.kWeakFeatureChanged) != 0 ||
                     (_regenInfo._reason & RegenInfo.eRegenReason.kNotify) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardFeatureChanged) != 0 ||
                     (_regenReason & RegenInfo.eRegenReason.kWeakFeatureChanged) != 0 ||
                     (_regenReason & RegenInfo.eRegenReason.kNotify) != 0)
            {
                // Hard feature, weak feature and notify requests all collapse to one kNotify per
                // relation.
                foreach (Guid guid in updating)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kNotify);
                }
            }

            // The plate's own handling continues in visit_Plate. The early returns above skip this
            // call, so a plate whose RegenInfo already holds a stronger flag goes no further.
            visit_Plate(obj);
        }

        /// <summary>
        /// Forwards the change to the parent folded plate at the same strength: erase, hard change
        /// or notify. Support alone only records the flag. FoldedPlateParent is dereferenced
        /// without a check, so the relation must have a parent, and obj itself is not null-checked.
        /// </summary>
        public override void visit_PlateFoldRelation(Modelling.PlateFoldRelation obj)
        {
            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                Modelling.FoldedPlate folded = obj.FoldedPlateParent;
                // The parent plate is queued with exactly the reason the relation received.
                AddNewlyChangedItem(folded.GetUniqueId(), RegenInfo.eRegenReason.kErased);
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kErased | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code	
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                Modelling.FoldedPlate folded = obj.FoldedPlateParent;
                AddNewlyChangedItem(folded.GetUniqueId(), RegenInfo.eRegenReason.kHardChange);
                // With kHardChange recorded, a later notify or support request for this relation
                // returns early.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kNotify) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kNotify) != 0)
            {
                Modelling.FoldedPlate folded = obj.FoldedPlateParent;
                AddNewlyChangedItem(folded.GetUniqueId(), RegenInfo.eRegenReason.kNotify);
                _regenInfo._reason |= RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                // Support alone queues nothing for the parent plate.
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// Connected objects always get kWeakFeatureChanged, whether the pattern is erased or
        /// hard-changed, while its bolt holes follow the pattern's own reason. Only erase, hard
        /// change and support are handled; any other request reaches the final assertion unless
        /// kSupport is already recorded.
        /// </summary>
        public override void visit_ScrewBoltPattern(Modelling.ScrewBoltPattern obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }
            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // Connected objects come from the document's link, not from the dependency
                // utilities.
                IEnumerable<Guid> connected = HelperMethods.GetConnectedObjects(_att.RevitLink, obj);

                foreach (Guid guid in connected)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kWeakFeatureChanged);
                }
                // Bolt holes are looked up in the document and are erased together with the
                // pattern.
                IEnumerable<Guid> driven = Utils.DependenciesUtils.GetBoltHoles(obj, _att);
                foreach (Guid guid in driven)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kErased);
                }
                AddDriverJointAsErase(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kErased | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                IEnumerable<Guid> connected = HelperMethods.GetConnectedObjects(_att.RevitLink, obj);

                foreach (Guid guid in connected)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kWeakFeatureChanged);
                }
                // On hard change the holes are rebuilt with kHardChange rather than erased.
                IEnumerable<Guid> driven = Utils.DependenciesUtils.GetBoltHoles(obj, _att);
                foreach (Guid guid in driven)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kHardChange);
                }
                AddDriverJointAsNotify(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// On erase, connected objects are notified, the driving joint is erased and kAll is set.
        /// Notify and hard change share one branch: the driving joint is notified and, when support
        /// is built, connected objects become support. Support alone only records the flag.
        /// </summary>
        public override void visit_WeldPattern(Modelling.WeldPattern obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }
            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // Connected objects are only notified, not erased, when the weld pattern is
                // erased.
                IEnumerable<Guid> connected = HelperMethods.GetConnectedObjects(_att.RevitLink, obj);

                foreach (Guid guid in connected)
                {
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kNotify);
                }
                AddDriverJointAsErase(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kAll; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kNotify) != 0 ||
                     (_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    IEnumerable<Guid> connected = HelperMethods.GetConnectedObjects(_att.RevitLink, obj);

                    foreach (Guid guid in connected)
                    {
                        AddSupportItem(guid);
                    }
                }
                // kHardChange is recorded even for a plain notify request, so a later notify or
                // hard-change request for this weld pattern returns at the kHardChange guard.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// Treats the connector's driven objects as welds. Erase notifies them and erases the
        /// driving joint. Notify or hard change notifies the driving joint and, when support is
        /// built, marks the welds as support.
        /// </summary>
        public override void visit_Connector(Modelling.Connector obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                return;

            // The count and the weld list are read before the reason checks, so the assertion runs
            // on every visit that passes the kErased guard, whatever branch follows.
            int numberOfDrivenObjects = obj.NumberOfDrivenConObj;
            IEnumerable<Guid> driven = Utils.DependenciesUtils.GetDrivenWelds(obj);

            // Example: 3 driven objects but 2 welds fires the assertion; the visit then carries on
            // using the 2-weld list.
            SCAssert.Assert(numberOfDrivenObjects == driven.Count(), "Wrong assumption about connector driven");

            if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
            {
                // The connection itself is erased. This includes all the features that are
                // in its definition but also the features that the autoconnect added						

                foreach (Guid guid in driven)
                {
                    // On erase the welds are only notified, not erased.
                    AddNewlyChangedItem(guid, RegenInfo.eRegenReason.kNotify);
                }
                AddDriverJointAsErase(obj);
                _regenInfo._reason |= RegenInfo.eRegenReason.kAll; //flag to forse addin load						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kNotify) != 0 ||
                     (_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
            {
                AddDriverJointAsNotify(obj);
                if (ShouldBuildSupport)
                {
                    foreach (Guid guid in driven)
                    {
                        AddSupportItem(guid);
                    }
                }
                // Like visit_WeldPattern, this records kHardChange even for a notify request, so
                // later non-erase requests return early.
                _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
            }
            else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                return;
            else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
            {
                _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
            }
            else
                SCAssert.Assert(false, "Unknown / unhandled regen reason");
        }

        /// <summary>
        /// A hole feature without an owner is skipped entirely, with no flags set. Otherwise its
        /// owner gets kWeakFeatureChanged for both erase and hard change, and the driving joint is
        /// erased or notified to match. Support alone only records the flag.
        /// </summary>
        public override void visit_ConnectionHoleFeature(Connection.ConnectionHoleFeature obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            FilerObject owner = obj.GetOwner();

            if (owner != null)
            {
                if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                    return;

                if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
                {
                    // this is the case where the connection hole feature object is partially copied / used in drawing
                    AddNewlyChangedItem(owner.GetUniqueId(), RegenInfo.eRegenReason.kWeakFeatureChanged);
                    AddDriverJointAsErase(obj);
                    _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kErased | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
                {
                    // A hard change of the hole feature still gives its owner only
                    // kWeakFeatureChanged, the same as on erase.
                    AddNewlyChangedItem(owner.GetUniqueId(), RegenInfo.eRegenReason.kWeakFeatureChanged);
                    AddDriverJointAsNotify(obj);
                    _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
                {
                    _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
                }
                else
                    SCAssert.Assert(false, "Unknown / unhandled regen reason");
            }
        }

        /// <summary>
        /// Same structure as visit_ConnectionHoleFeature, but the owner receives
        /// kHardFeatureChanged instead of kWeakFeatureChanged, on erase and on hard change alike.
        /// An ownerless feature queues nothing and sets no flags.
        /// </summary>
        public override void visit_FeatureObject(ConstructionTypes.FeatureObject obj)
        {
            if (obj == null)
            {
                SCAssert.Assert(false, "Invalid fabrication object in regeneration");
                return;
            }

            FilerObject owner = obj.GetOwner();

            if (owner != null)
            {
                if ((_regenInfo._reason & RegenInfo.eRegenReason.kErased) != 0)
                    return;

                if ((_regenReason & RegenInfo.eRegenReason.kErased) != 0)
                {
                    // this is the case where the feature object is partially copied / used in drawing
                    AddNewlyChangedItem(owner.GetUniqueId(), RegenInfo.eRegenReason.kHardFeatureChanged);
                    AddDriverJointAsErase(obj);
                    _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kErased | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code							
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kHardChange) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kHardChange) != 0)
                {
                    AddNewlyChangedItem(owner.GetUniqueId(), RegenInfo.eRegenReason.kHardFeatureChanged);
                    AddDriverJointAsNotify(obj);
                    _regenInfo._reason |= RegenInfo.eRegenReason.kHardChange | RegenInfo.eRegenReason.kNotify | RegenInfo.eRegenReason.kSupport; //flag to forse addin load, even if regen requested by native code						
                }
                else if ((_regenInfo._reason & RegenInfo.eRegenReason.kSupport) != 0)
                    return;
                else if ((_regenReason & RegenInfo.eRegenReason.kSupport) != 0)
                {
                    _regenInfo._reason |= RegenInfo.eRegenReason.kSupport;
                }
                else
                    SCAssert.Assert(false, "Unknown / unhandled regen reason");
            }
        }

        /// <summary>
        /// Finds what drives the element and queues it. A driver that is a connection object is
        /// replaced by the connection's means at index 0, the atomic element behind it; any other
        /// driver is queued as itself. No driver, no connection or no means queues nothing.
        /// bSupport sends the id through AddSupportItem, and rr is then ignored.
        /// </summary>
        private void AddDriverJointAs(ConstructionTypes.ConstructionElement ce, RegenInfo.eRegenReason rr, bool bSupport)
        {
            ConstructionTypes.PassiveConstructionObject driverObj = ce.DrivingPassiveConstructionObject;

            if (driverObj != null)
            {
                ConstructionTypes.ConnectionConstructionObject connection = driverObj as ConstructionTypes.ConnectionConstructionObject;

                if (connection != null)
                {
                    Connection.Connection realConnection = connection.GetConnection();

                    if (realConnection != null)
                    {
                        // Only index 0 is read; with two means the assertion fires and the second
                        // means is never queued.
                        SCAssert.Assert(1 == realConnection.getNumberOfMeans(), "What type of connection is this?");

                        ConstructionTypes.AtomicElement finalDriver = realConnection.getMeans(0);

                        if (finalDriver != null)
                        {
                            if (bSupport)
                                AddSupportItem(finalDriver.GetUniqueId());
                            else
                                AddNewlyChangedItem(finalDriver.GetUniqueId(), rr);
                        }
                    }
                }
                else
                {
                    if (bSupport)
                        AddSupportItem(driverObj.GetUniqueId());
                    else
                        AddNewlyChangedItem(driverObj.GetUniqueId(), rr);
                }
            }
        }

        private void AddDriverJointAsErase(ConstructionTypes.ConstructionElement ce)
        {
            AddDriverJointAs(ce, RegenInfo.eRegenReason.kErased, false);
        }

        private void AddDriverJointAsNotify(ConstructionTypes.ConstructionElement ce)
        {
            AddDriverJointAs(ce, RegenInfo.eRegenReason.kNotify, false);
        }

        /// <summary>
        /// kUnset is never queued, because bSupport = true sends the id through AddSupportItem.
        /// </summary>
        private void AddDriverJointAsSupport(ConstructionTypes.ConstructionElement ce)
        {
            AddDriverJointAs(ce, RegenInfo.eRegenReason.kUnset, true);
        }

        /// <summary>
        /// Merges into the shared map with bitwise OR, so reasons only accumulate. An id mapped to
        /// kNotify and then queued with kErased ends at kNotify|kErased. AddChild receives only the
        /// new rr, not the merged value, and it is called on every request, repeats included.
        /// </summary>
        private void AddNewlyChangedItem(Guid uid, RegenInfo.eRegenReason rr)
        {
            RegenInfo.eRegenReason that;

            if (_newItems2Process.TryGetValue(uid, out that))
            {
                that |= rr; // Add it up, might be like this or like that
            }
            else
                that = rr;



            // The indexer writes both new and existing keys, where Add would throw on a repeat
            // key.
            _newItems2Process[uid] = that;
            _regenInfo.AddChild(uid, rr);
        }

        /// <summary>
        /// Support items go into the same changed-items map as kSupport, so they merge by OR with
        /// any stronger reason already queued for that id.
        /// </summary>
        private void AddSupportItem(Guid uid)
        {
            AddNewlyChangedItem(uid, RegenInfo.eRegenReason.kSupport);
        }

        #endregion Methods
    }
}
