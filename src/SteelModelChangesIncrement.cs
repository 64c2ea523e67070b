/*
 * Records one batch of steel model edits as sets of object ids (erased, changed, new), plus
 * captured object data and dynamic profiles, and moves that batch between models. ResolveChanges
 * captures the current state of changed and new objects from the steel database through the Revit
 * link. GetBinaryData and SetFromBinaryData turn the batch into one byte buffer and back. ApplyTo
 * replays it on another document: it erases objects, adds new ones and updates changed ones.
 * AddChanges merges a later batch into this one, and CalculateInverseChanges with
 * AddInverseChanges undoes such a merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ExternalDb;
using Autodesk.AdvanceSteel.Connection;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.Revit.DB;
using Connection = Autodesk.AdvanceSteel.Connection;
using Document = Autodesk.Revit.DB.Document;

namespace Autodesk.SteelConnectionsDB
{
    // Description of changed objects
    // Object
    // - has an ASDB id
    // - has a Revit id
    // - has raw data representation in ASDB form
    internal class SteelModelChangesIncrement : IDisposable
    {
        /// <summary>
        /// Format version written as the first two bytes of every buffer; SetFromBinaryData asserts
        /// that a buffer's version is not above this value, and its version-dependent branches
        /// compare against it.
        /// </summary>
        static ushort nsVersion = 8;

        /// <summary>
        /// Identity of the increment; the copy constructor and SetFromBinaryData keep it, the other
        /// constructors create a new one.
        /// </summary>
        Guid _incrementId = Guid.Empty;
        /// <summary>
        /// Unique ids of the affected steel objects, one set per kind of change; AddChanges moves
        /// ids between these sets so a merged batch reads as a single net change.
        /// </summary>
        HashSet<Guid> _changedItems;
        HashSet<Guid> _newItems;
        HashSet<Guid> _erasedItems;

        /// <summary>
        /// Captured object state keyed by object uid, filled by ResolveChanges or SetFromBinaryData
        /// and read by ApplyImpl; an id in the new or changed sets without an entry here cannot be
        /// applied.
        /// </summary>
        Dictionary<Guid, FilerObjectSaveDescriptor> _objectsData;
        /// <summary>
        /// Dynamic beam profiles keyed by their internal name, saved with the object data so the
        /// target model can register them before applying objects.
        /// </summary>
        Dictionary<string, ProfileType> _profilesData;

        internal Guid Id
        {
            get { return _incrementId; }
        }

        /// <summary>
        /// These properties hand out the live sets rather than copies, so a caller that adds or
        /// removes ids changes this increment directly.
        /// </summary>
        internal HashSet<Guid> ChangedItems
        {
            get { return _changedItems; }
        }

        internal HashSet<Guid> NewItems
        {
            get { return _newItems; }
        }

        internal HashSet<Guid> ErasedItems
        {
            get { return _erasedItems; }
        }

        /// <summary>
        /// Starts an empty increment with a fresh id; it has no changes until sets are filled or
        /// changes are merged in.
        /// </summary>
        internal SteelModelChangesIncrement()
        {
            _incrementId = System.Guid.NewGuid();
            _changedItems = new HashSet<Guid>();
            _newItems = new HashSet<Guid>();
            _erasedItems = new HashSet<Guid>();

            _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();
            _profilesData = new Dictionary<string, ProfileType>();
        }

        /// <summary>
        /// Creates an increment that holds only new objects, for example the ids of freshly created
        /// elements; object data comes later from ResolveChanges.
        /// </summary>
        internal SteelModelChangesIncrement(IEnumerable<Guid> newIds)
        {
            _incrementId = System.Guid.NewGuid();
            _changedItems = new HashSet<Guid>();
            _newItems = new HashSet<Guid>(newIds);
            _erasedItems = new HashSet<Guid>();
            _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();
            _profilesData = new Dictionary<string, ProfileType>();
            // Guid.Empty is removed after copying so a placeholder id never reaches ResolveChanges
            // or ApplyImpl, where it would have no handle.
            _newItems.Remove(Guid.Empty);
        }

        /// <summary>
        /// Copies the sets and dictionaries into new containers and keeps the same id, so later
        /// merges into the copy leave other's sets untouched; a null argument gives an empty
        /// increment with a new id.
        /// </summary>
        internal SteelModelChangesIncrement(SteelModelChangesIncrement other)
        {
            if (other != null)
            {
                _incrementId = other._incrementId;
                _changedItems = new HashSet<Guid>(other._changedItems);
                _newItems = new HashSet<Guid>(other._newItems);
                _erasedItems = new HashSet<Guid>(other._erasedItems);
                _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>(other._objectsData);
                _profilesData = new Dictionary<string, ProfileType>(other._profilesData);
            }
            else
            {
                _incrementId = System.Guid.NewGuid();
                _changedItems = new HashSet<Guid>();
                _newItems = new HashSet<Guid>();
                _erasedItems = new HashSet<Guid>();

                _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();
                _profilesData = new Dictionary<string, ProfileType>();
            }
        }

        // used by undo
        internal SteelModelChangesIncrement(SteelModelChanges emc)
        {
            _incrementId = System.Guid.NewGuid();
            // emc is normalized before its values are read, and only ids are taken from it; the
            // result carries no object or profile data.
            emc.Normalize();
            _changedItems = new HashSet<Guid>(emc.ChangedItems.Values);
            _newItems = new HashSet<Guid>(emc.NewItems.Values);
            _erasedItems = new HashSet<Guid>(emc.ErasedItems.Values);

            _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();
            _profilesData = new Dictionary<string, ProfileType>();
        }

        // used by tracker
        internal SteelModelChangesIncrement(byte[] buff)
        {
            // Rebuilds the whole state, id included, from a buffer written by GetBinaryData.
            SetFromBinaryData(buff);
        }

        // for applying the same logic to other data, the method must be static
        internal static SteelModelChangesIncrementInverse CalculateInverseChanges(SteelModelChangesIncrement initialState, SteelModelChangesIncrement moreChanges)
        {
            // Given the state before AddChanges(moreChanges), computes the edits that return the
            // merged increment to that state. Example: initial new {A}, changed {B}; more erased
            // {A, B, C}. Merging drops A from new, moves B from changed to erased and adds C to
            // erased, so the inverse holds New2Add {A}, Erase2Changed {B}, Erase2Remove {C}.
            SteelModelChangesIncrementInverse ret = new SteelModelChangesIncrementInverse();

            // Each case mirrors the erased branch of AddChanges: an erased id either cancelled a
            // new one, replaced a changed one, or was simply added.
            foreach (Guid guid in moreChanges._erasedItems)
            {
                if (initialState != null && initialState._newItems.Contains(guid))
                {
                    ret.New2Add.Add(guid);
                }
                else if (initialState != null && initialState._changedItems.Contains(guid))
                {
                    ret.Erase2Changed.Add(guid);
                }
                else
                {
                    ret.Erase2Remove.Add(guid);
                }
            }

            // A changed id was added by the merge only if it was neither new nor changed before,
            // so only those ids are removed again; the rest were already present.
            foreach (Guid guid in moreChanges._changedItems)
            {
                if (initialState == null || !initialState._newItems.Contains(guid))
                {
                    if (initialState == null || !initialState._changedItems.Contains(guid))
                    {
                        ret.Changed2Remove.Add(guid);
                    }
                }
            }

            // All new ids of moreChanges are removed on undo, matching the plain union done by
            // AddChanges.
            ret.New2Remove.UnionWith(moreChanges._newItems);

            // AddChanges overwrites profile entries, so undo restores the earlier value when one
            // existed and removes the entry otherwise; object data below follows the same rule.
            foreach (var item in moreChanges._profilesData)
            {
                if (initialState != null && initialState._profilesData.ContainsKey(item.Key))
                {
                    ret.Profiles2Restore.Add(item.Key, initialState._profilesData[item.Key]);
                }
                else
                {
                    ret.Profiles2Remove.Add(item.Key);
                }
            }

            foreach (var item in moreChanges._objectsData)
            {
                if (initialState != null && initialState._objectsData.ContainsKey(item.Key))
                {
                    ret.FilerData2Restore.Add(item.Key, initialState._objectsData[item.Key]);
                }
                else
                {
                    ret.FilerData2Remove.Add(item.Key);
                }
            }
            return ret;
        }

        /// <summary>
        /// Applies an inverse from CalculateInverseChanges to this merged increment. Every step
        /// asserts that the id is in the state the merge left behind, so an inverse built from a
        /// different pair of increments is reported rather than silently applied.
        /// </summary>
        internal void AddInverseChanges(SteelModelChangesIncrementInverse moreChanges)
        {
            if (moreChanges != null)
            {
                // New2Remove runs before New2Add so an id that must end up new is not removed
                // right after being restored.
                foreach (Guid guid in moreChanges.New2Remove)
                {
                    SCAssert.Assert(_newItems.Contains(guid), "Logic error - undo operation potential failure");
                    _newItems.Remove(guid);
                }

                foreach (Guid guid in moreChanges.New2Add)
                {
                    SCAssert.Assert(!_newItems.Contains(guid), "Logic error - undo operation potential failure");
                    _newItems.Add(guid);
                }

                foreach (Guid guid in moreChanges.Changed2Remove)
                {
                    SCAssert.Assert(_changedItems.Contains(guid), "Logic error - undo operation potential failure");
                    _changedItems.Remove(guid);
                }

                // Ids that had been changed before being erased return to the changed set instead
                // of simply leaving the erased set.
                foreach (Guid guid in moreChanges.Erase2Changed)
                {
                    SCAssert.Assert(_erasedItems.Contains(guid), "Logic error - undo operation potential failure");
                    SCAssert.Assert(!_changedItems.Contains(guid), "Logic error - undo operation potential failure");
                    _erasedItems.Remove(guid);
                    _changedItems.Add(guid);
                }

                foreach (Guid guid in moreChanges.Erase2Remove)
                {
                    SCAssert.Assert(_erasedItems.Contains(guid), "Logic error - undo operation potential failure");
                    _erasedItems.Remove(guid);
                }

                foreach (var data in moreChanges.Profiles2Remove)
                {
                    SCAssert.Assert(_profilesData.ContainsKey(data), "Logic error - undo operation potential failure");
                    _profilesData.Remove(data);
                }

                // Restoring asserts that the key is present because AddChanges wrote every key of
                // moreChanges into this dictionary.
                foreach (var kvp in moreChanges.Profiles2Restore)
                {
                    SCAssert.Assert(_profilesData.ContainsKey(kvp.Key), "Logic error - undo operation potential failure");
                    _profilesData[kvp.Key] = kvp.Value;
                }

                foreach (var data in moreChanges.FilerData2Remove)
                {
                    SCAssert.Assert(_objectsData.ContainsKey(data), "Logic error - undo operation potential failure");
                    _objectsData.Remove(data);
                }

                foreach (var kvp in moreChanges.FilerData2Restore)
                {
                    SCAssert.Assert(_objectsData.ContainsKey(kvp.Key), "Logic error - undo operation potential failure");
                    _objectsData[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Merges a later increment into this one so the pair reads as a single net change; order
        /// matters, since this must be the earlier batch.
        /// </summary>
        internal void AddChanges(SteelModelChangesIncrement moreChanges)
        {
            if (moreChanges != null)
            {
                foreach (Guid guid in moreChanges._erasedItems)
                {
                    // An object created and erased within the combined span leaves no trace;
                    // otherwise it is dropped from the changed set and recorded as erased.
                    if (!_newItems.Remove(guid))
                    {
                        _changedItems.Remove(guid);
                        _erasedItems.Add(guid);
                    }
                }

                foreach (Guid guid in moreChanges._changedItems)
                {
                    // An id that is new here stays only in the new set, because its captured data
                    // will create it in its latest form.
                    if (!_newItems.Contains(guid))
                    {
                        // An object changed after it was erased is asserted as a logic error and
                        // is not added to the changed set.
                        if (_erasedItems.Contains(guid))
                        {
                            SCAssert.Assert(false, "Logic error - object modified after being erased");
                        }
                        else
                        {
                            _changedItems.Add(guid);
                        }
                    }
                }

                // New ids are merged after the erase pass, so an id listed as erased in this
                // increment stays there even if moreChanges lists it again as new.
                _newItems.UnionWith(moreChanges._newItems);

                // Later captured data and profiles replace earlier entries with the same key, so
                // the newest state wins.
                foreach (var data in moreChanges._profilesData)
                {
                    _profilesData[data.Key] = data.Value;
                }

                foreach (var data in moreChanges._objectsData)
                {
                    _objectsData[data.Key] = data.Value;
                }
            }
        }

        internal void AddChanges(SteelModelChanges moreChanges)
        {
            // The wrapped increment has only ids, so merging it adds no object data or profiles.
            AddChanges(new SteelModelChangesIncrement(moreChanges));
        }

        /// <summary>
        /// Counts every byte GetBinaryData writes except the profile bytes, which GetBinaryData
        /// measures separately by serializing the profiles first.
        /// </summary>
        internal virtual int GetNumBytes()
        {
            int ret = 0;
            ret += sizeof(UInt16);  // version
            ret += 16;  // increment id
            ret += sizeof(Int32) * 3;   // == 3 containers size
            ret += _erasedItems.Count * 16;
            ret += _changedItems.Count * 16;
            ret += _newItems.Count * 16;
            // Count of object descriptors, followed by each descriptor's own size.
            ret += sizeof(Int32);

            foreach (FilerObjectSaveDescriptor saver in _objectsData.Values)
            {
                ret += saver.GetNumBytes();
            }

            // Count of profiles. Example with 1 erased, 2 changed, 0 new ids and no descriptors: 2
            // + 16 + 12 + 16 + 32 + 0 + 4 + 4 = 86 bytes, plus the profile bytes.
            ret += sizeof(Int32);

            return ret;
        }

        /// <summary>
        /// Only id sets count; captured data or profiles alone do not make the increment worth
        /// serializing or applying.
        /// </summary>
        internal bool AnyChanges()
        {
            return _erasedItems.Count > 0 || _changedItems.Count > 0 || _newItems.Count > 0;
        }

        /// <summary>
        /// Returns null when there are no changes. Layout: version, id, three count-prefixed Guid
        /// lists (erased, changed, new), descriptor count and descriptors, profile count and
        /// profile bytes.
        /// </summary>
        internal virtual byte[] GetBinaryData()
        {
            byte[] ret = null;
            if (AnyChanges())
            {
                int bytesCount = GetNumBytes();

                // profile data
                MemoryStream profStream = new MemoryStream();
                foreach (var data in _profilesData.Values)
                {
                    data.SaveTo(profStream);
                }

                // GetBuffer can be longer than what was written, so the stream position is used as
                // the real length of the profile bytes.
                byte[] profBuff = profStream.GetBuffer();
                long profBuffPos = profStream.Position;
                SCAssert.Assert(profBuffPos < int.MaxValue, "Writing too much data");

                bytesCount += (int)profBuffPos;

                // fill
                ret = new byte[bytesCount];
                // The stream wraps a fixed-size array, so the size from GetNumBytes plus the
                // profile length must match exactly what is written; a larger write would fail
                // because the stream cannot grow.
                MemoryStream ms = new MemoryStream(ret, true);

                // general data
                ms.Write(System.BitConverter.GetBytes(nsVersion), 0, 2);
                byte[] asBuff = _incrementId.ToByteArray();
                ms.Write(asBuff, 0, 16);

                // 1st group
                ms.Write(BitConverter.GetBytes(_erasedItems.Count), 0, 4);
                foreach (Guid guid in _erasedItems)
                {
                    ms.Write(guid.ToByteArray(), 0, 16);
                }

                // 2nd group
                ms.Write(BitConverter.GetBytes(_changedItems.Count), 0, 4);
                foreach (Guid guid in _changedItems)
                {
                    ms.Write(guid.ToByteArray(), 0, 16);
                }

                // 3rd group
                ms.Write(BitConverter.GetBytes(_newItems.Count), 0, 4);
                foreach (Guid guid in _newItems)
                {
                    ms.Write(guid.ToByteArray(), 0, 16);
                }
                // Descriptors are written without their keys; SetFromBinaryData keys them again by
                // each descriptor's Id.
                ms.Write(BitConverter.GetBytes(_objectsData.Count), 0, 4);

                foreach (var objData in _objectsData.Values)
                {
                    objData.SaveTo(ms);
                }

                // profiles
                ms.Write(BitConverter.GetBytes(_profilesData.Count), 0, 4);
                // Only the measured part of the profile buffer is copied, matching the count added
                // to bytesCount.
                ms.Write(profBuff, 0, (int)profBuffPos);
            }
            return ret;
        }

        /// <summary>
        /// Reads the layout written by GetBinaryData, keeping its own byte offset in step with a
        /// read-only stream that is positioned for the descriptor and profile readers.
        /// </summary>
        internal void SetFromBinaryData(byte[] buff)
        {
            _changedItems = new HashSet<Guid>();
            _newItems = new HashSet<Guid>();
            _erasedItems = new HashSet<Guid>();
            _profilesData = new Dictionary<string, ProfileType>();

            // A null buffer yields an empty increment with a fresh id; an empty set of changes
            // produces no buffer, so null is the usual round trip for it.
            if (buff != null)
            {
                int offset = 0;
                UInt16 savedVersion = BitConverter.ToUInt16(buff, offset);
                offset += 2;

                // Buffers from a newer format are asserted as an error, but reading continues.
                SCAssert.Assert(savedVersion <= nsVersion, "Bad model increment version");
                byte[] uidBytes = new byte[16];
                Array.Copy(buff, offset, uidBytes, 0, 16);
                offset += 16;

                // The 16-byte scratch array is reused for every id; each Guid is built from its
                // current contents before the next copy.
                _incrementId = new Guid(uidBytes);

                //First group
                Int32 erasedCount = BitConverter.ToInt32(buff, offset);
                offset += 4;
                for (int i = 0; i < erasedCount; i++)
                {
                    Array.Copy(buff, offset, uidBytes, 0, 16);
                    offset += 16;
                    _erasedItems.Add(new Guid(uidBytes));
                }

                //Second group
                Int32 changedCount = BitConverter.ToInt32(buff, offset);
                offset += 4;
                for (int i = 0; i < changedCount; i++)
                {
                    Array.Copy(buff, offset, uidBytes, 0, 16);
                    offset += 16;
                    _changedItems.Add(new Guid(uidBytes));
                }

                //Third group
                Int32 newCount = BitConverter.ToInt32(buff, offset);
                offset += 4;
                for (int i = 0; i < newCount; i++)
                {
                    Array.Copy(buff, offset, uidBytes, 0, 16);
                    offset += 16;
                    _newItems.Add(new Guid(uidBytes));
                }

                Int32 descriptorCount = BitConverter.ToInt32(buff, offset);
                offset += 4;

                // Fixed-size reads use BitConverter on the array, while descriptors and profiles
                // read from this stream and report their byte counts so the offset stays correct.
                MemoryStream ms = new MemoryStream(buff, false);
                ms.Position = offset;
                _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>(descriptorCount);
                for (int i = 0; i < descriptorCount; i++)
                {
                    FilerObjectSaveDescriptor descriptor = new FilerObjectSaveDescriptor();
                    int readBytes;
                    bool res = descriptor.LoadFrom(ms, out readBytes);
                    SCAssert.Assert(res, "Error reading filer object data");
                    // Descriptors are keyed by their own Id, which ResolveChanges stores under the
                    // same uid as the object.
                    offset += readBytes;
                    _objectsData.Add(descriptor.Id, descriptor);
                }

                // profiles
                if (savedVersion > 5)
                {
                    // The profile section is read only when the saved version is above 5; older
                    // buffers end after the descriptors.
                    Int32 profileCount = BitConverter.ToInt32(buff, offset);
                    offset += 4;

                    ms.Position = offset;
                    for (int i = 0; i < profileCount; i++)
                    {
                        int readBytes;
                        ProfileType pt = ProfileType.LoadFrom(ms, out readBytes);
                        offset += readBytes;
                        if (null != pt)
                        {
                            _profilesData.Add(pt.InternalName, pt);
                        }
                        else
                        {
                            SCAssert.Assert(false, "Error building AS (dynamic) profile");
                        }
                    }
                }

                // Version 7 buffers may end with 16 more bytes, which are skipped without being
                // read.
                if (savedVersion < 8 && savedVersion > 6 && buff.Length > offset && buff.Length - offset > 15)
                {
                    //ok, skip 16 bytes
                    offset += 16;
                }

                // The final check asserts that the whole buffer was consumed, which catches a size
                // mismatch in any section.
                SCAssert.Assert(buff.Length == offset, "Error reading increment");  // double check :)
            }
            else
            {
                // _objectsData is set here because the reset at the top of the method covers only
                // the sets and profiles.
                _incrementId = System.Guid.NewGuid();
                _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();
            }
        }

        /// <summary>
        /// Rebuilds the object data for all changed and new ids from the current steel database,
        /// inside a read-only transaction. With bAutoResolveDependencies set, the rule parameter
        /// sets, construction rules, connections and driven objects that new objects depend on are
        /// captured too and added to the new set. Profiles from earlier calls are kept.
        /// </summary>
        internal void ResolveChanges(Autodesk.Revit.DB.Document doc, bool bAutoResolveDependencies = false)
        {
            // Earlier captures are dropped so the data always reflects the model at the time of
            // this call.
            _objectsData = new Dictionary<Guid, FilerObjectSaveDescriptor>();

            SteelAttDocument attachments = SteelModelManager.Instance.GetAttachments(doc);
            if (attachments != null)
            {
                using (new FabricationReadOnlyTransaction(doc))
                {
                    RvtExtLink rel = attachments.RevitLink;
                    if (rel != null)
                    {
                        // A null set turns off the dependency walk in GetObjectData, since the
                        // helper methods add to this set without checking for null.
                        HashSet<Guid> dependencies = null;
                        if (bAutoResolveDependencies)
                            dependencies = new HashSet<Guid>();

                        foreach (var item in _changedItems)
                        {
                            GetObjectData(item, rel, dependencies);
                        }
                        // Exactly one entry per changed id must exist after the first pass; an id
                        // without a handle or object leaves the count short.
                        SCAssert.Assert(_changedItems.Count == _objectsData.Count, "Changed items were not properly resolved");

                        // Changed objects should not pull in dependencies that are not already in
                        // one of the sets; any collected here would also become new items below.
                        if (dependencies != null)
                            SCAssert.Assert(dependencies.Count == 0, "Dependencies acquired for changed objects could lead to problems");

                        foreach (var item in _newItems)
                        {
                            GetObjectData(item, rel, dependencies);
                        }

                        // Dependencies captured for changed or new objects are recorded as new, so
                        // the target creates them along with the objects that need them.
                        if (dependencies != null)
                            _newItems.UnionWith(dependencies);

                        // After both passes every new id, including the added dependencies, and
                        // every changed id must have exactly one data entry.
                        SCAssert.Assert(_newItems.Count + _changedItems.Count == _objectsData.Count, "New items were not properly resolved");
                    }
                    else
                    {
                        SCAssert.Assert(false, "Cannot get rvt id - we may fail to sync this change later");
                    }
                }
            }
        }

        /// <summary>
        /// Captures a rule parameter set once. The three membership checks stop duplicates and stop
        /// the walk from revisiting objects it already reached.
        /// </summary>
        private void GetRuleParameterSetData(RuleParameterSet rps, RvtExtLink rel, HashSet<Guid> dependencies)
        {
            Guid guid = rps.GetUniqueId();
            if (!_newItems.Contains(guid) && !_changedItems.Contains(guid) && !_objectsData.ContainsKey(guid))
            {
                SCAssert.Assert(System.Guid.Empty != guid, "Rule parameter set has bad uid");
                SCAssert.Assert(!_erasedItems.Contains(guid), "Object depends on deleted rule parameter set");

                FilerObjectSaveDescriptor saver = new FilerObjectSaveDescriptor(rps, rel.ExtUidDictionary);
                _objectsData[guid] = saver;
                // Adding to dependencies is what later makes this object a new item in
                // ResolveChanges.
                dependencies.Add(guid);
            }
        }

        private void GetConstructionRuleData(ConstructionRule cr, RvtExtLink rel, HashSet<Guid> dependencies)
        {
            // A missing rule is skipped; unlike the rule parameter set helper, this one checks for
            // null first.
            if (null != cr)
            {
                Guid guid = cr.GetUniqueId();
                if (!_newItems.Contains(guid) && !_changedItems.Contains(guid) && !_objectsData.ContainsKey(guid))
                {
                    SCAssert.Assert(System.Guid.Empty != guid, "Construction rule has bad uid");
                    SCAssert.Assert(!_erasedItems.Contains(guid), "Object depends on deleted construction rule");

                    FilerObjectSaveDescriptor saver = new FilerObjectSaveDescriptor(cr, rel.ExtUidDictionary);
                    SCAssert.Assert(System.Guid.Empty != saver.Id, "Incorrect object data acquired for work-sharing");

                    _objectsData[guid] = saver;
                    dependencies.Add(guid);
                }
            }
        }

        /// <summary>
        /// Captures a passive construction object and then its parameter set and rule, so
        /// everything it refers to is created with it.
        /// </summary>
        private void GetPassConObjData(PassiveConstructionObject pco, RvtExtLink rel, HashSet<Guid> dependencies)
        {
            Guid guid = pco.GetUniqueId();
            if (!_newItems.Contains(guid) && !_changedItems.Contains(guid) && !_objectsData.ContainsKey(guid))
            {
                SCAssert.Assert(System.Guid.Empty != guid, "Pass conn obj has bad uid");
                SCAssert.Assert(!_erasedItems.Contains(guid), "Object depends on deleted passive construction object");

                FilerObjectSaveDescriptor saver = new FilerObjectSaveDescriptor(pco, rel.ExtUidDictionary);
                _objectsData[guid] = saver;
                dependencies.Add(guid);

                // Both calls run after the object is stored, so a cycle back to it stops at the
                // membership check.
                GetRuleParameterSetData(pco.ParameterSet, rel, dependencies);
                GetConstructionRuleData(pco.Rule, rel, dependencies);
            }
        }

        /// <summary>
        /// Captures a connection and every non-null driven passive object it reports, each with its
        /// own parameter set and rule.
        /// </summary>
        private void GetConnectionData(Connection.Connection conn, RvtExtLink rel, HashSet<Guid> dependencies)
        {
            Guid guid = conn.GetUniqueId();
            if (!_newItems.Contains(guid) && !_changedItems.Contains(guid) && !_objectsData.ContainsKey(guid))
            {
                SCAssert.Assert(System.Guid.Empty != guid, "Rule parameter set has bad uid");
                SCAssert.Assert(!_erasedItems.Contains(guid), "Object depends on deleted connection");

                FilerObjectSaveDescriptor saver = new FilerObjectSaveDescriptor(conn, rel.ExtUidDictionary);
                _objectsData[guid] = saver;
                dependencies.Add(guid);

                // Driven objects are read by index from 0 to NumberOfDrivenConObj - 1.
                int numDriven = conn.NumberOfDrivenConObj;
                for (int i = 0; i < numDriven; ++i)
                {
                    PassiveConstructionObject pco = conn.GetDrivenConObj(i);
                    if (null != pco)
                    {
                        GetPassConObjData(pco, rel, dependencies);
                    }
                }
            }
        }

        /// <summary>
        /// Captures one object by uid through its handle in the Revit link, saves any dynamic beam
        /// profile, and, when dependencies is not null, walks to the objects it depends on. A valid
        /// handle with no object leaves no entry, which the count asserts in ResolveChanges then
        /// report.
        /// </summary>
        private void GetObjectData(Guid uid, RvtExtLink rel, HashSet<Guid> dependencies)
        {
            string handle = rel.GetExtHandle(uid);
            if (!String.IsNullOrWhiteSpace(handle))
            {
                FilerObject obj = FilerObject.GetFilerObjectByHandle(handle);
                if (null != obj)
                {
                    FilerObjectSaveDescriptor saver = new FilerObjectSaveDescriptor(obj, rel.ExtUidDictionary);
                    // Stored under the requested uid rather than the descriptor's own Id.
                    _objectsData[uid] = saver;

                    // check if we need to save a profile (this also forces the save of the dependency rule data!)
                    Beam beam = obj as Beam;
                    if (null != beam)
                    {
                        ProfileType pt = beam.GetProfType();
                        // Only dynamic profiles are saved; standard ones are expected to exist in
                        // the target already.
                        if (pt.IsDynamic)
                        {
                            string name = pt.InternalName;
                            // The first profile with a given internal name is kept; later beams
                            // with the same name do not replace it.
                            if (!_profilesData.ContainsKey(name))
                            {
                                _profilesData.Add(name, pt);
                            }
                        }
                    }

                    // Passive objects bring their parameter set and rule; atomic elements bring
                    // their connection, which in turn brings its driven objects.
                    if (dependencies != null)
                    {
                        ConstructionElement ce = obj as ConstructionElement;
                        if (null != ce)
                        {
                            PassiveConstructionObject pco = ce as PassiveConstructionObject;
                            if (null != pco)
                            {
                                GetRuleParameterSetData(pco.ParameterSet, rel, dependencies);
                                GetConstructionRuleData(pco.Rule, rel, dependencies);
                            }
                            else
                            {
                                AtomicElement ae = ce as AtomicElement;
                                if (null != ae)
                                {
                                    Connection.Connection conn = ae.GetConnection();
                                    if (null != conn)
                                    {
                                        GetConnectionData(conn, rel, dependencies);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // An id with no handle in the link cannot be captured, so it is asserted and
                // skipped.
                SCAssert.Assert(false, "Work-sharing: object data is missing");
            }
        }

        /// <summary>
        /// Replays the increment on the target database. Order: register profiles, erase, add new
        /// objects, then update changed ones. The dictionary is marked dirty only if at least one
        /// object was deleted.
        /// </summary>
        private void ApplyImpl(UidDictionary asDict)
        {
            //Apply
            bool setDictDirty = false;

            // profiles
            foreach (ProfileType pt in _profilesData.Values)
            {
                // Profiles are registered before any object is added or updated.
                ProfilesManager.RegisterDynamic(pt);
            }

            foreach (var guid in _erasedItems)
            {
                string handle = asDict.GetHandle(guid);
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    FilerObject obj = FilerObject.GetFilerObjectByHandle(handle);
                    if (null != obj)
                    {
                        // The object's own SkipEraseEnvironment flag is set for the deletion and
                        // then put back to its earlier value.
                        bool orgSEE = obj.SkipEraseEnvironment;
                        obj.SkipEraseEnvironment = true;

                        obj.DelFromDb();
                        obj.SkipEraseEnvironment = orgSEE;

                        setDictDirty = true;
                    }
                }
                else
                {
                    // An id with no handle is asserted; a handle that resolves to no object is
                    // skipped without a message.
                    SCAssert.Assert(false, "Failed to erase needed object");
                }
            }

            // New and changed objects go through one proxy in two batches; it is disposed once
            // both batches are done.
            using (ASModelProxy proxy = new ASModelProxy(asDict))
            {
                if (_newItems.Count > 0 && _objectsData != null)
                {
                    List<FilerObjectSaveDescriptor> data = new List<FilerObjectSaveDescriptor>(_objectsData.Count);
                    foreach (var uid in _newItems)
                    {
                        FilerObjectSaveDescriptor saver;
                        // Ids without captured data are asserted and left out of the batch; the
                        // rest are passed on in set order.
                        if (_objectsData.TryGetValue(uid, out saver))
                        {
                            data.Add(saver);
                        }
                        else
                        {
                            SCAssert.Assert(false, "Cannot add new object - object data is missing");
                        }
                    }
                    proxy.AddNewObjects(data);
                }
                // Updates run after additions.
                if (_changedItems.Count > 0 && _objectsData != null)
                {
                    List<FilerObjectSaveDescriptor> data = new List<FilerObjectSaveDescriptor>(_objectsData.Count);
                    foreach (var uid in _changedItems)
                    {
                        FilerObjectSaveDescriptor saver;
                        if (_objectsData.TryGetValue(uid, out saver))
                        {
                            data.Add(saver);
                        }
                        else
                        {
                            SCAssert.Assert(false, "Cannot apply change - object data is missing");
                        }
                    }
                    proxy.UpdateObjects(data);
                }
            }

            if (setDictDirty)
            {
                asDict.SetDirty();
            }
        }

        /// <summary>
        /// Returns true when there is nothing to apply or the changes were applied, false when the
        /// target has no steel database. A missing uid dictionary also returns true with nothing
        /// applied.
        /// </summary>
        internal bool ApplyTo(SteelAttDocument attachments)
        {
            bool success = true;

            if (!AnyChanges())
                return success;

            if (attachments != null && attachments.Db != null)
            {
                UidDictionary asDict = attachments.Db.getUidDictionary();
                if (asDict != null)
                {
                    // Inside an already open write transaction the changes join it; otherwise a
                    // low-level access is opened just for them.
                    if (FabricationOnlyTransaction.IsWriteTransactionStarted(attachments.RvtDoc))
                    {
                        ApplyImpl(asDict);
                    }
                    else
                    {
                        using (DocumentAccess docAccess = SteelModelManager.Instance.GetASLowLevelModelAccess(attachments, false/*force read*/, false))
                        {
                            ApplyImpl(asDict);

                            // Commit runs only after ApplyImpl returns; if it throws, the access
                            // is disposed without committing.
                            docAccess.Commit();
                        }
                    }
                }
            }
            else
            {
                // Without the target's steel data nothing was applied.
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns null when there are no changes or no attachments. Otherwise it returns the Revit
        /// ids of changed items only; new and erased items are never included, so the set can be
        /// empty.
        /// </summary>
        public HashSet<ElementId> GetElementsToRedraw(Document doc)
        {
            if (!AnyChanges())
                return null;

            SteelAttDocument attachments = SteelModelManager.Instance.GetAttachments(doc);
            if (null == attachments)
                return null;

            HashSet<ElementId> ret = new HashSet<ElementId>();
            if (_changedItems.Count > 0)
            {
                foreach (Guid guid in _changedItems)
                {
                    ElementId elemId = attachments.RevitLink.GetRevitId(guid);
                    // Ids with no linked Revit element come back as InvalidElementId and are
                    // skipped.
                    if (elemId != ElementId.InvalidElementId)
                    {
                        ret.Add(elemId);
                    }
                }
            }

            return ret;
        }

        public HashSet<Guid> GetChangedItemsGuids()
        {
            if (!AnyChanges())
                return null;

            // The live internal set is returned, not a copy, and it can be empty when only new or
            // erased ids exist.
            return _changedItems;
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Captured descriptors and profiles are disposed only on an explicit Dispose; on the
        /// finalizer path the references are just dropped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_objectsData != null)
                    {
                        foreach (var saver in _objectsData.Values)
                        {
                            saver.Dispose();
                        }
                    }

                    if (_profilesData != null)
                    {
                        foreach (var profileData in _profilesData.Values)
                        {
                            profileData.Dispose();
                        }
                    }
                }

                // All collections become null, so any later call that reads them, such as
                // AnyChanges, throws.
                _objectsData = null;
                _profilesData = null;
                _changedItems = null;
                _newItems = null;
                _erasedItems = null;

                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, and then skips disposing the held descriptors
        /// and profiles.
        /// </summary>
        ~SteelModelChangesIncrement()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Once disposed there is nothing left for the finalizer to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
