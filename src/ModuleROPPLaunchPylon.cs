/*
 * Builds and runs a shape-adjustable launch pylon part that keeps its own mesh, collider, attach
 * nodes, mass, cost and size in step with its editor fields, and on decoupling releases whatever
 * hangs from its release side while staying on its mount. OnStart binds the model's meshes and
 * does a first Rebuild. In the editor, Update then polls a text signature of the shape fields and
 * rebuilds when it changes. Rebuild regenerates the geometry through one shared buffer,
 * repositions the nodes, shifts attached parts by the release-point change and caches the mass
 * that the modifier interfaces report. In flight, IsOnReleaseSide decides which neighbours
 * ReleasedParts, PartDetaches and OnDecouple treat as released.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Launch / release pylon: a radial decoupler which STAYS ON THE CARRIER when it fires. The mount
    /// node sits at local z=0 and the variable-size release node (size 0/1/2) at z = pylon height.
    /// </summary>
    public class ModuleROPPLaunchPylon : ModuleDecouple, IStageSeparatorChild, IPartMassModifier,
        IPartCostModifier, IPartSizeModifier
    {
        /// <summary>
        /// Node ids are compared case-insensitively wherever they are matched in this class.
        /// </summary>
        public const string MountNodeId = "mount";
        public const string ReleaseNodeId = "release";
        private const string Group = "roppPylon";

        // ------------------------------------------------------ persistent shape controls

        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = 0.3f, maxValue = 15f,
            incrementLarge = 1f, incrementSmall = 0.1f, incrementSlide = 0.01f,
            unit = " m", sigFigs = 2)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Length", guiUnits = " m",
            guiFormat = "F2", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float pylonLength = 2.4f;

        /// <summary>
        /// The editor limits on these shape fields are the same ranges Rebuild clamps to, so saved
        /// values outside them are pulled back in on the next build.
        /// </summary>
        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = 0.05f, maxValue = 4f,
            incrementLarge = 0.5f, incrementSmall = 0.05f, incrementSlide = 0.005f,
            unit = " m", sigFigs = 3)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Height", guiUnits = " m",
            guiFormat = "F2", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float pylonHeight = 0.55f;

        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = 0.05f, maxValue = 3f,
            incrementLarge = 0.5f, incrementSmall = 0.05f, incrementSlide = 0.005f,
            unit = " m", sigFigs = 3)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Thickness", guiUnits = " m",
            guiFormat = "F2", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float pylonWidth = 0.3f;

        /// <summary>
        /// The percentage fields are turned into fractions by the Shape property, for example 75
        /// becomes 0.75.
        /// </summary>
        [UI_FloatRange(scene = UI_Scene.Editor, minValue = 20f, maxValue = 150f, stepIncrement = 1f)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Hook face length", guiUnits = "%",
            guiFormat = "F0", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float bottomLengthPct = 75f;

        [UI_FloatRange(scene = UI_Scene.Editor, minValue = 40f, maxValue = 150f, stepIncrement = 1f)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Hook face thickness", guiUnits = "%",
            guiFormat = "F0", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float bottomWidthPct = 100f;

        [UI_FloatRange(scene = UI_Scene.Editor, minValue = -50f, maxValue = 50f, stepIncrement = 1f)]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Rake (hook face aft)", guiUnits = "%",
            guiFormat = "F0", groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public float sweepPct = 12f;

        /// <summary>
        /// These option strings and their order must match ProfileOptions, because the chosen index
        /// is what the mesh generator receives as the profile.
        /// </summary>
        [UI_ChooseOption(scene = UI_Scene.Editor, options = new[] { "Aerofoil", "Rounded", "Box" })]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Cross-section",
            groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public string profileName = "Aerofoil";

        [UI_Toggle(scene = UI_Scene.Editor, enabledText = "Shown", disabledText = "Hidden")]
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Hooks & sway braces",
            groupName = Group, groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public bool showHooks = true;

        /// <summary>
        /// Read-only label that Rebuild fills with the cached mass in kilograms.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "Pylon mass", groupName = Group,
            groupDisplayName = "Launch Pylon Shape", groupStartCollapsed = false)]
        public string massDisplay = string.Empty;

        /// <summary>
        /// Index 0 is also the fallback ProfileIndex returns for an unknown name.
        /// </summary>
        public static readonly string[] ProfileOptions = { "Aerofoil", "Rounded", "Box" };

        // ------------------------------------------------------ model wiring (MM-settable)

        [KSPField] public string bodyTransformName = "pylonBody";
        /// <summary>
        /// Either model transform may be absent; the matching mesh then stays null and Rebuild
        /// skips that part of the geometry.
        /// </summary>
        [KSPField] public string hooksTransformName = "pylonHooks";
        [KSPField] public string colliderTransformName = "pylonCollider";

        /// <summary>Tonnes per cubic metre of pylon volume.</summary>
        [KSPField] public float massPerVolume = 0.2f;
        /// <summary>
        /// Fixed mass in tonnes added to the volume-based mass, so 0.008 means 8 kg.
        /// </summary>
        [KSPField] public float baseMass = 0.008f;
        /// <summary>
        /// Mass in tonnes per hook station at a hardware scale of 1; it is multiplied by the square
        /// of HardwareScale.
        /// </summary>
        [KSPField] public float hookMass = 0.004f;

        [KSPField] public float baseCost = 3f;
        /// <summary>
        /// Cost per tonne of computed mass, added on top of baseCost.
        /// </summary>
        [KSPField] public float costPerTon = 60f;

        // ------------------------------------------------------ runtime state

        private readonly RuntimeMeshBuffer _buf = new RuntimeMeshBuffer();

        /// <summary>
        /// These meshes are created for this part alone and freed in OnDestroy.
        /// </summary>
        private Mesh _bodyMesh;
        private Mesh _hooksMesh;
        private Mesh _colMesh;
        private MeshFilter _bodyFilter;
        private MeshFilter _hooksFilter;
        private MeshCollider _collider;

        /// <summary>
        /// Signature of the shape as last built; Update compares against it to detect edits.
        /// </summary>
        private string _lastSig;
        /// <summary>
        /// Counts down in unscaled seconds so the signature is only rebuilt and compared every 0.1
        /// s.
        /// </summary>
        private float _checkTimer;
        /// <summary>
        /// Release-node position from the previous build; its z is the pylon height, and the
        /// difference to the new point is what attached parts are moved by.
        /// </summary>
        private Vector3 _releasePoint;
        /// <summary>
        /// The -1 marks that no build has run yet, so the modifiers compute the mass themselves
        /// until Rebuild caches it.
        /// </summary>
        private float _massTons = -1f;
        /// <summary>
        /// Stays false until the first Rebuild, which stops Update and the part-moving step from
        /// running before the model is bound.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Builds a fresh snapshot from the current fields each time it is read, so callers get the
        /// percentages already as fractions.
        /// </summary>
        public PylonShape Shape
        {
            get
            {
                return new PylonShape {
                    length = pylonLength,
                    height = pylonHeight,
                    width = pylonWidth,
                    bottomLengthFrac = bottomLengthPct * 0.01f,
                    bottomWidthFrac = bottomWidthPct * 0.01f,
                    sweepFrac = sweepPct * 0.01f,
                    profile = ProfileIndex,
                    hooks = showHooks
                };
            }
        }

        /// <summary>
        /// Linear, case-insensitive search of ProfileOptions; a name that matches nothing gives 0.
        /// </summary>
        private int ProfileIndex
        {
            get
            {
                for (int i = 0; i < ProfileOptions.Length; i++)
                {
                    if (string.Equals(ProfileOptions[i], profileName,
                        System.StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                return 0;
            }
        }

        /// <summary>
        /// The base start runs first so the decoupler fields it sets up are in place before the
        /// node id is checked.
        /// </summary>
        public override void OnStart(PartModule.StartState state)
        {
            base.OnStart(state);

            // Without a usable explosive node, fall back to the release node.
            if (string.IsNullOrEmpty(explosiveNodeID) || part.FindAttachNode(explosiveNodeID) == null)
                explosiveNodeID = ReleaseNodeId;

            // Binding must come before the first Rebuild, because Rebuild only fills meshes that
            // BindModel found.
            BindModel();
            Rebuild(false);
        }

        /// <summary>
        /// Find the model transforms and give this part its own meshes.
        /// </summary>
        private void BindModel()
        {
            // Each call also hands back the filter so ReclaimMeshes can check it later.
            _bodyMesh = OwnMesh(bodyTransformName, out _bodyFilter);
            _hooksMesh = OwnMesh(hooksTransformName, out _hooksFilter);

            // The collider gets a separate mesh, rebuilt from the body with the collider flag,
            // rather than reusing the render mesh.
            Transform col = part.FindModelTransform(colliderTransformName);
            if (col != null)
            {
                _collider = col.GetComponent<MeshCollider>();
                // A MeshCollider is added when the transform has none, so a model with only a bare
                // collider transform still gets collision.
                if (_collider == null) _collider = col.gameObject.AddComponent<MeshCollider>();

                _colMesh = new Mesh();
                _colMesh.name = "ROPP_PylonCollider";
            }
        }

        /// <summary>
        /// Returns null, with a null filter, when either the transform or its MeshFilter is
        /// missing.
        /// </summary>
        private static Mesh OwnMesh(Transform tr, out MeshFilter mf)
        {
            mf = null;
            if (tr == null) return null;
            mf = tr.GetComponent<MeshFilter>();
            if (mf == null) return null;

            // .mesh (never .sharedMesh) gives this part its own instance, so two pylons in one
            // assembly cannot overwrite each other's geometry.
            Mesh m = mf.mesh;
            // Marked dynamic because the editor may rewrite this mesh many times while the shape
            // is dragged.
            m.MarkDynamic();
            return m;
        }

        /// <summary>
        /// Convenience overload used by BindModel.
        /// </summary>
        private Mesh OwnMesh(string transformName, out MeshFilter mf) =>
            OwnMesh(this.part.FindModelTransform(transformName), out mf);

        // The meshes made for this part are destroyed with it, since nothing else frees them.
        public void OnDestroy()
        {
            // Each mesh is checked first, since any of them can be null when its transform was not
            // in the model.
            if (_bodyMesh != null) UnityEngine.Object.Destroy(_bodyMesh);
            if (_hooksMesh != null) UnityEngine.Object.Destroy(_hooksMesh);
            if (_colMesh != null) UnityEngine.Object.Destroy(_colMesh);
        }

        // ------------------------------------------------------------------ rebuild

        public void Update()
        {
            // Outside the editor, or before the first build, no polling is done at all.
            if (!HighLogic.LoadedSceneIsEditor || !_built) return;
            _checkTimer -= Time.unscaledDeltaTime;
            if (_checkTimer > 0f) return;
            _checkTimer = 0.1f;

            // The signature rounds lengths to three decimals and percentages to one, so smaller
            // changes than that do not trigger a rebuild.
            if (ShapeSignature() != _lastSig)
                Rebuild(true);
        }

        /// <summary>
        /// Example: the defaults give 2.400|0.550|0.300|75.0|100.0|12.0|0|True.
        /// </summary>
        private string ShapeSignature()
        {
            return string.Format("{0:F3}|{1:F3}|{2:F3}|{3:F1}|{4:F1}|{5:F1}|{6}|{7}",
                pylonLength, pylonHeight, pylonWidth, bottomLengthPct, bottomWidthPct, sweepPct,
                ProfileIndex, showHooks);
        }

        private void Rebuild(bool moveAttached)
        {
            // The fields are clamped in place, so the clamped values are also what gets saved.
            pylonLength = Mathf.Clamp(pylonLength, 0.3f, 15f);
            pylonHeight = Mathf.Clamp(pylonHeight, 0.05f, 4f);
            pylonWidth = Mathf.Clamp(pylonWidth, 0.05f, 3f);
            bottomLengthPct = Mathf.Clamp(bottomLengthPct, 20f, 150f);
            bottomWidthPct = Mathf.Clamp(bottomWidthPct, 40f, 150f);
            sweepPct = Mathf.Clamp(sweepPct, -50f, 50f);

            // Keep the saved name in step with the chosen cross-section so the label, the saved field
            // and the rendered profile can never disagree.
            profileName = ProfileOptions[ProfileIndex];

            // Shape is read only after the clamps so the geometry, nodes and mass all use the same
            // clamped values.
            PylonShape sh = Shape;
            // On the first build this is still zero, but moveAttached is false then, so nothing is
            // shifted by it.
            Vector3 oldRelease = _releasePoint;
            Vector3 newRelease = new Vector3(0f, sh.BottomCentreY, sh.height);

            // The one buffer is refilled by each generator call and copied into its mesh before
            // the next call overwrites it, so these steps must stay in this order.
            if (_bodyMesh != null)
            {
                PylonMeshGenerator.BuildBody(sh, _buf, false);
                _buf.ApplyToMesh(_bodyMesh, "ROPP_PylonBody");
            }

            if (_hooksMesh != null)
            {
                PylonMeshGenerator.BuildHooks(sh, _buf);
                _buf.ApplyToMesh(_hooksMesh, "ROPP_PylonHooks");
            }

            if (_colMesh != null && _collider != null)
            {
                PylonMeshGenerator.BuildBody(sh, _buf, true);
                _buf.ApplyToMesh(_colMesh, "ROPP_PylonCollider");

                // Reassign so the collider picks up the new mesh.
                _collider.sharedMesh = null;
                _collider.sharedMesh = _colMesh;
                // Marked convex after the new mesh is assigned.
                _collider.convex = true;
            }

            // Nodes are updated before attached parts are moved, so nodes and parts reflect the
            // same new shape.
            ReclaimMeshes();
            UpdateNodes(sh, newRelease);

            // Parts are moved only for editor edits after the first build, not on start or in
            // flight.
            if (moveAttached && _built && HighLogic.LoadedSceneIsEditor)
                MoveReleasedParts(newRelease - oldRelease);

            _releasePoint = newRelease;
            // Cached so the mass, cost and label do not recompute the section areas each time they
            // are asked.
            _massTons = ComputeMass(sh);
            massDisplay = string.Format("{0:F0} kg", _massTons * 1000f);
            // The signature is taken after the clamps and the profile-name fix, so a clamped value
            // does not cause another rebuild on the next poll.
            _lastSig = ShapeSignature();
            _built = true;

            // FAR's shape-aware aerodynamic model must rebuild whenever the pylon is reshaped.
            PropellerPhysicsEngine.NotifyFARRebuild(part);

            // Signals that the ship changed so the editor's views of it can refresh.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        /// <summary>
        /// Make sure the mesh filters still show this part's own meshes.
        /// </summary>
        private void ReclaimMeshes()
        {
            // After each rebuild, if a filter shows some other mesh, this part's own mesh is put
            // back on it.
            if (_bodyFilter != null && _bodyMesh != null && _bodyFilter.sharedMesh != _bodyMesh)
                _bodyFilter.sharedMesh = _bodyMesh;

            if (_hooksFilter != null && _hooksMesh != null && _hooksFilter.sharedMesh != _hooksMesh)
                _hooksFilter.sharedMesh = _hooksMesh;
        }

        /// <summary>
        /// Example: length 2.4 and width 0.3 give span max(1.2, 0.3) = 1.2, so size 1; length 0.8
        /// gives 0.4, size 0; length 4 gives 2.0, size 2.
        /// </summary>
        private void UpdateNodes(PylonShape sh, Vector3 release)
        {
            // Node size follows the pylon's span.
            float span = Mathf.Max(sh.length * 0.5f, sh.width);
            int size = span < 0.9f ? 0 : (span < 1.8f ? 1 : 2);

            if (part.attachNodes != null)
            {
                for (int i = 0; i < part.attachNodes.Count; i++)
                {
                    AttachNode a = part.attachNodes[i];
                    if (a == null) continue;

                    // The release node points along +z away from the mount, and the mount node
                    // points along -z at z = 0.
                    if (string.Equals(a.id, ReleaseNodeId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        a.position = release;
                        a.originalPosition = release;
                        // Original position and orientation are set too, so the editor keeps these
                        // values rather than the ones in the part's config.
                        a.orientation = a.originalOrientation = new Vector3(0f, 0f, 1f);
                        a.size = size;
                    }
                    else if (string.Equals(a.id, MountNodeId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        a.position = a.originalPosition = Vector3.zero;
                        a.orientation = a.originalOrientation = new Vector3(0f, 0f, -1f);
                        a.size = size;
                    }
                }
            }

            // The surface attach node sits on the mount face.
            if (part.srfAttachNode != null)
            {
                part.srfAttachNode.position = part.srfAttachNode.originalPosition = Vector3.zero;
                part.srfAttachNode.orientation = part.srfAttachNode.originalOrientation = new Vector3(0f, 0f, 1f);
            }
        }

        /// <summary>
        /// Carry every part resting on the bottom face with the release node when the pylon grows or
        /// shrinks.
        /// </summary>
        private void MoveReleasedParts(Vector3 localDelta)
        {
            // A change under 1e-5 m, squared below 1e-10, is ignored.
            if (localDelta.sqrMagnitude < 1e-10f) return;

            // TransformVector applies the part's rotation and scale, so the shift matches the
            // node's real move in the world.
            Vector3 worldDelta = part.transform.TransformVector(localDelta);

            for (int i = 0; i < part.children.Count; i++)
            {
                Part c = part.children[i];
                if (c != null && IsOnReleaseSide(c))
                    c.transform.position += worldDelta;
            }

            // When the pylon itself hangs from its release side, the pylon is moved the opposite
            // way instead, so the gap to that parent still closes.
            if (part.parent != null && IsOnReleaseSide(part.parent))
                part.transform.position -= worldDelta;
        }

        private float ComputeMass(PylonShape sh)
        {
            // Volume is taken as the mean of the top and bottom section areas times the height;
            // for example sections of 0.05 and 0.04 m² at 0.55 m height give 0.02475 m³, which at
            // 0.2 t/m³ plus 0.008 t is about 0.013 t, shown as 13 kg.
            float secTop = PylonMeshGenerator.SectionArea(sh.profile, sh.TopFront, sh.TopAft, sh.TopHalfWidth);
            float secBot = PylonMeshGenerator.SectionArea(sh.profile, sh.BottomFront, sh.BottomAft, sh.BottomHalfWidth);
            float volume = 0.5f * (secTop + secBot) * sh.height;

            float m = baseMass + massPerVolume * volume;

            // With hooks hidden, no hook mass is added.
            if (sh.hooks)
            {
                float s = sh.HardwareScale;
                // Hook mass grows with the number of stations and with the square of the hardware
                // scale.
                m += hookMass * PylonMeshGenerator.HookStations(sh).Length * s * s;
            }

            return m;
        }

        // ------------------------------------------------------------------ release logic

        /// <summary>
        /// True when the part hangs off the release node: attached to that node, or a child
        /// surface-attached below the pylon's mid-height.
        /// </summary>
        public bool IsOnReleaseSide(Part other)
        {
            if (other == null) return false;

            // A part joined by a stack node is judged purely by that node's id; surface-attach
            // links fall through to the checks below.
            AttachNode n = part.FindAttachNodeByPart(other);
            if (n != null && n != part.srfAttachNode)
                return string.Equals(n.id, ReleaseNodeId, System.StringComparison.OrdinalIgnoreCase);

            // A surface-attach parent is treated as the mount side.
            if (other == part.parent) return false;

            if (other.parent == part)
            {
                // Surface-attached to the release face: its attach point sits below mid-height.
                Vector3 attachWorld = other.transform.position;
                // A surface-attached child is judged by its own attach point in world space; any
                // other child is judged by its origin.
                if (other.srfAttachNode != null && other.attachMode == AttachModes.SRF_ATTACH)
                    attachWorld = other.transform.TransformPoint(other.srfAttachNode.position);

                // Below mid-height means local z greater than half the height, since the mount
                // face is at z = 0 and the release face at z = height. The face as last built is
                // used, so a part is still judged where it sits while a new height moves it.
                return part.transform.InverseTransformPoint(attachWorld).z > 0.5f * _releasePoint.z;
            }

            return false;
        }

        /// <summary>
        /// The parent, if released, is listed first, followed by the released children in child
        /// order.
        /// </summary>
        public List<Part> ReleasedParts()
        {
            var list = new List<Part>();

            if (part.parent != null && IsOnReleaseSide(part.parent))
                list.Add(part.parent);

            for (int i = 0; i < part.children.Count; i++)
            {
                if (IsOnReleaseSide(part.children[i]))
                    list.Add(part.children[i]);
            }

            return list;
        }

        /// <summary>
        /// A released parent is reported as this part, because in that case it is the pylon that
        /// leaves the parent's side.
        /// </summary>
        public bool PartDetaches(out List<Part> decoupledParts)
        {
            decoupledParts = new List<Part>();
            List<Part> released = ReleasedParts();
            for (int i = 0; i < released.Count; i++)
                decoupledParts.Add(released[i] == part.parent ? part : released[i]);

            // Reports a detach only when something would be released and the module has not
            // already fired.
            return decoupledParts.Count > 0 && !isDecoupled;
        }

        public override void OnDecouple()
        {
            // A second call after firing does nothing.
            if (isDecoupled) return;

            List<Part> released = ReleasedParts();
            if (fx != null) fx.Burst();

            // The vessel and its control part are captured before any decouple call.
            Vessel oldVessel = vessel;
            Part controlPart = oldVessel != null ? oldVessel.GetReferenceTransformPart() : null;

            // Push direction is the pylon's local +z, from the mount toward the release face.
            Vector3 dir = part.transform.TransformDirection(Vector3.forward);
            // Half of the scaled force is used for each side; for example 10 kN at 100 % gives 5
            // on the released parts and 5 back on the pylon.
            float force = ejectionForce * ejectionForcePercent * 0.01f * 0.5f;

            for (int i = 0; i < released.Count; i++)
            {
                Part p = released[i];
                // For the parent, the pylon itself decouples from it; each child decouples itself.
                if (p == part.parent) part.decouple(0f);
                else p.decouple(0f);
            }

            // Ejection and the stage-separation event happen only when at least one part was
            // released.
            if (released.Count > 0)
            {
                StartCoroutine(Eject(released, dir, force));

                GameEvents.onStageSeparation.Fire(new EventReport(FlightEvents.STAGESEPARATION, part,
                    null, null, KSP.UI.Screens.StageManager.CurrentStage, string.Empty, 0f));
            }

            // Marked decoupled even when nothing was released, so later calls return at once.
            isDecoupled = true;
            refreshStaging = true;

            // Hides the manual decouple action once the pylon has fired.
            BaseEvent ev = Events["Decouple"];
            if (ev != null) ev.active = false;

            if (controlPart != null && oldVessel != null)
                StartCoroutine(FollowControlPart(controlPart, oldVessel));
        }

        /// <summary>
        /// Waits one physics step so the decoupled parts are free before the push is applied.
        /// </summary>
        private System.Collections.IEnumerator Eject(List<Part> released, Vector3 dir, float force)
        {
            yield return new WaitForFixedUpdate();

            if (force > 0f)
            {
                for (int i = 0; i < released.Count; i++)
                {
                    Part p = released[i];
                    if (p != null && p.Rigidbody != null) p.Rigidbody.AddForce(dir * force, ForceMode.Force);
                }
                // Each released part gets the push along dir, and the pylon gets one push along
                // -dir.
                if (part != null && part.Rigidbody != null)
                    part.Rigidbody.AddForce(-dir * force, ForceMode.Force);
            }
        }

        /// <summary>
        /// Waits two frames, then switches only when the control part now belongs to another vessel
        /// and the player is still on the old one.
        /// </summary>
        private System.Collections.IEnumerator FollowControlPart(Part controlPart, Vessel oldVessel)
        {
            yield return null;
            yield return null;

            if (controlPart != null && controlPart.vessel != null && controlPart.vessel != oldVessel
                && FlightGlobals.ActiveVessel == oldVessel)
                FlightGlobals.ForceSetActiveVessel(controlPart.vessel);
        }

        // ------------------------------------------------------------------ info panel

        public override string GetModuleDisplayName() => "Launch Pylon";

        /// <summary>
        /// The ejection figure is shown with no decimals and labelled in kN.
        /// </summary>
        public override string GetInfo()
        {
            return "Releases the aircraft hanging from its hooks and <b>stays on the part it is mounted " +
                "to</b> (the carrier or launch stand), unlike a radial decoupler.\n\nPlace it on the " +
                "carrier first, then attach the aircraft to the hook face (surface attach or the " +
                "release node). Shape and size are set in the part menu.\n\n<b>Ejection force:</b> " +
                ejectionForce.ToString("F0") + " kN";
        }

        // ------------------------------------------------------------------ modifiers

        /// <summary>Mass follows the shape.</summary>
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // Returns the difference from the default mass, as the modifier interface expects;
            // before the first build it computes the mass from the current shape.
            float m = _massTons > 0f ? _massTons : ComputeMass(Shape);
            return m - defaultMass;
        }

        public ModifierChangeWhen GetModuleMassChangeWhen() => ModifierChangeWhen.CONSTANTLY;

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            // Example: 0.013 t gives a total of 3 + 60 × 0.013 = 3.78, minus the default cost.
            float m = _massTons > 0f ? _massTons : ComputeMass(Shape);
            return baseCost + costPerTon * m - defaultCost;
        }

        public ModifierChangeWhen GetModuleCostChangeWhen() => ModifierChangeWhen.CONSTANTLY;

        /// <summary>
        /// Size follows the shape: thickness, overall length including rake, and height.
        /// </summary>
        public Vector3 GetModuleSize(Vector3 defaultSize, ModifierStagingSituation sit)
        {
            // Example: length 2.4 with a 75 % hook face and 12 % rake gives max(2.4, 1.8 + 0.288)
            // = 2.4.
            float overallLength = Mathf.Max(pylonLength,
                pylonLength * bottomLengthPct * 0.01f + Mathf.Abs(sweepPct) * 0.01f * pylonLength);
            // The thickness is widened only when the hook face is over 100 %; a narrower hook face
            // keeps the body thickness.
            float width = pylonWidth * Mathf.Max(1f, bottomWidthPct * 0.01f);

            // The components are ordered as thickness, overall length and height, and the default
            // size is subtracted as for mass and cost.
            return new Vector3(width, overallLength, pylonHeight) - defaultSize;
        }

        public ModifierChangeWhen GetModuleSizeChangeWhen() => ModifierChangeWhen.CONSTANTLY;
    }
}
