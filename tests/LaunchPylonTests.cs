/*
 * Builds launch-pylon parts through KspHost and checks how their shape fields drive meshes, attach
 * nodes, part positions, mass, cost and size, and how decoupling splits a craft. Each test
 * attaches parts, starts them, and runs frames so the module applies changed fields, then reads
 * transforms, meshes or vessels. Which side leaves is decided by the release node, by attach
 * height, or by which part carries the pylon. Staging then moves that side to a new vessel with
 * equal and opposite pushes.
 */
using System.Collections.Generic;
using System.Linq;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

namespace ROPlanesPlus.Tests
{
    public class LaunchPylonTests
    {
        /// <summary>
        /// The pylon module of a part.
        /// </summary>
        private static ModuleROPPLaunchPylon Pylon(Part part) => part.FindModuleImplementing<ModuleROPPLaunchPylon>();

        /// <summary>
        /// Shared mesh of a named model transform, read to count and measure the generated
        /// geometry.
        /// </summary>
        private static Mesh MeshOf(Part part, string transform) =>
            part.FindModelTransform(transform).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>
        /// Collider mesh, checked to change together with the visual mesh.
        /// </summary>
        private static Mesh Collider(Part part) =>
            part.FindModelTransform("pylonCollider").GetComponent<MeshCollider>().sharedMesh;

        [Fact]
        public void ShapeFieldsRebuildMeshesMoveReleaseNodeAndHangingPart()
        {
            using var host = new KspHost(true);
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            Part drone = host.BuildPart("ROPP_ProceduralPropeller");
            Part onHookFace = host.BuildPart("ROPP_LaunchPylon");
            // The drone hangs from the release node.
            host.Attach(drone, "top", pylon, "release");
            // A second pylon sits on the hook face at z 0.55, the full default height, so it is on
            // the release side.
            host.SurfaceAttach(onHookFace, pylon, new Vector3(0.2f, 0f, 0.55f));
            host.StartParts();
            host.Frame();
            ModuleROPPLaunchPylon pm = Pylon(pylon);
            // Positions, vertex counts and mass before the change, to measure what each rebuild
            // moved.
            Vector3 droneAt = drone.transform.position, hookFaceAt = onHookFace.transform.position;
            int colliderVerts = Collider(pylon).vertexCount;
            int bodyVerts = MeshOf(pylon, "pylonBody").vertexCount;
            float mass = host.PartMass(pylon);
            Assert.True(MeshOf(pylon, "pylonHooks").vertexCount > 0);

            pm.pylonHeight = 1.25f;
            pm.pylonLength = 4f;
            pm.pylonWidth = 0.5f;
            pm.bottomLengthPct = 50f;
            pm.bottomWidthPct = 120f;
            pm.sweepPct = 25f;
            pm.profileName = "Box";
            pm.showHooks = false;
            // Ten frames let the module apply all the changed fields.
            host.Frame(10);

            // The release node sits at the new height in z. Its y fits −sweep fraction × length:
            // −0.25 × 4 = −1.
            Assert.Equal(new Vector3(0f, -1f, 1.25f), pylon.FindAttachNode("release").position);
            Assert.Equal(2, pylon.FindAttachNode("release").size);
            Vector3 moved = drone.transform.position - droneAt;
            // The drone moves by the height growth, 1.25 − 0.55 = 0.7 in z.
            Assert.Equal(-0.712f, moved.y, 4);
            Assert.Equal(0.7f, moved.z, 4);
            // The hook-face part moves with the drone by the same offset.
            Assert.Equal(0f, (onHookFace.transform.position - hookFaceAt - moved).magnitude, 4); // height more than doubled in one step
            Vector3[] body = MeshOf(pylon, "pylonBody").vertices;
            Assert.NotEqual(bodyVerts, body.Length);
            Assert.Equal(1.25f, body.Max(v => v.z), 4);
            // At the bottom face (z above 1.2) the section ends at y 0, and its half-width is 0.5
            // × 120 % / 2 = 0.3.
            Assert.Equal(0f, body.Where(v => v.z > 1.2f).Max(v => v.y), 4);
            Assert.Equal(0.3f, body.Where(v => v.z > 1.2f).Max(v => v.x), 4);
            // Hiding the hooks empties their mesh instead of removing the transform.
            Assert.Equal(0, MeshOf(pylon, "pylonHooks").vertexCount);
            Assert.NotEqual(colliderVerts, Collider(pylon).vertexCount);
            Assert.True(host.PartMass(pylon) > mass);
            // massDisplay shows the mass in whole kilograms.
            Assert.Equal(string.Format("{0:F0} kg", host.PartMass(pylon) * 1000f), pm.massDisplay);
            // Size is the full bottom width 0.6, the length 4 and the height 1.25.
            Vector3 size = pm.GetModuleSize(Vector3.zero, ModifierStagingSituation.CURRENT);
            Assert.Equal(0.6f, size.x, 4);
            Assert.Equal(4f, size.y, 4);
            Assert.Equal(1.25f, size.z, 4);
        }

        [Fact]
        public void PylonHungFromItsLoadMovesItselfWhenItGrows()
        {
            using var host = new KspHost(true);
            Part drone = host.BuildPart("ROPP_ProceduralPropeller");
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            host.Attach(pylon, "release", drone, "top");
            host.StartParts();
            host.Frame();
            Vector3 pylonAt = pylon.transform.position, droneAt = drone.transform.position;

            // Here the pylon hangs from the drone, so growing from 0.55 to 1.05 moves the pylon by
            // −0.5 in z and leaves the drone in place.
            Pylon(pylon).pylonHeight = 1.05f;
            host.Frame(10);

            Assert.Equal(droneAt, drone.transform.position);
            Assert.Equal(-0.5f, (pylon.transform.position - pylonAt).z, 4);
        }

        [Theory]
        [InlineData(2.4f, 0.3f, true, 2, 1f)]
        [InlineData(2.4f, 0.6f, true, 2, 2f)]
        [InlineData(0.8f, 0.3f, true, 1, 1f)]
        [InlineData(2.4f, 0.3f, false, 0, 0f)]
        public void MassIsSectionVolumeTimesDensityPlusHooksScaledBySquare(float length, float width, bool hooks, int clips, float scale)
        {
            using var host = new KspHost(true);
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            ModuleROPPLaunchPylon pm = Pylon(pylon);
            pm.pylonLength = length;
            pm.pylonWidth = width;
            pm.profileName = "Box";
            pm.showHooks = hooks;
            // Mass is read right after StartParts, without a frame.
            host.StartParts();

            // Trapezoid average of the top area and the 75 % bottom area, times the 0.55 default
            // height.
            float volume = 0.5f * (length * width + 0.75f * length * width) * 0.55f;
            // A 0.008 base, 0.2 per unit volume, and 0.004 per hook clip scaled by (width / 0.3)².
            // For length 2.4 and width 0.3: volume 0.3465, mass 0.008 + 0.0693 + 0.008 = 0.0853,
            // cost 3 + 60 × 0.0853 ≈ 8.12.
            float expected = 0.008f + 0.2f * volume + 0.004f * clips * scale * scale;
            Assert.Equal(expected, host.PartMass(pylon), 5);
            Assert.Equal(3f + 60f * expected, host.PartCost(pylon), 3);
        }

        [Theory]
        [InlineData("child on release node", true)]
        [InlineData("child on mount node", false)]
        [InlineData("surface below mid-height", true)]
        [InlineData("surface above mid-height", false)]
        [InlineData("parent on release node", true)]
        [InlineData("parent under surface node", false)]
        public void IsOnReleaseSideFollowsNodeThenHeightThenCarrier(string joint, bool released)
        {
            using var host = new KspHost(false);
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            Part other = host.BuildPart("ROPP_LaunchPylon");
            // Surface heights 0.4 and 0.1 sit either side of mid-height 0.275 on the default 0.55
            // pylon; larger z lies toward release.
            switch (joint)
            {
                case "child on release node": host.Attach(other, "mount", pylon, "release"); break;
                case "child on mount node": host.Attach(other, "release", pylon, "mount"); break;
                case "surface below mid-height": host.SurfaceAttach(other, pylon, new Vector3(0f, 0f, 0.4f)); break;
                case "surface above mid-height": host.SurfaceAttach(other, pylon, new Vector3(0f, 0f, 0.1f)); break;
                case "parent on release node": host.Attach(pylon, "release", other, "mount"); break;
                default: host.SurfaceAttach(pylon, other, Vector3.zero); break;
            }
            host.StartParts();
            ModuleROPPLaunchPylon pm = Pylon(pylon);

            Assert.Equal(released, pm.IsOnReleaseSide(other));
            Assert.Equal(released, pm.PartDetaches(out List<Part> detaching));
            // The detaching part is the other part when it is a child, but the pylon itself when
            // the other is its parent.
            Assert.Equal(released ? new[] { other == pylon.parent ? pylon : other } : new Part[0], detaching);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StagingReleasesOnlyTheHangingSideAndFollowsTheControlPart(bool droneInControl)
        {
            using var host = new KspHost(false);
            Part carrier = host.BuildPart("ROPP_ProceduralPropeller");
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            Part drone = host.BuildPart("ROPP_ProceduralPropeller");
            Part brace = host.BuildPart("ROPP_LaunchPylon");
            // Chain of carrier, pylon and drone. The brace sits above mid-height, so it stays with
            // the carrier.
            host.Attach(pylon, "mount", carrier, "bottom");
            host.Attach(drone, "top", pylon, "release");
            host.SurfaceAttach(brace, pylon, new Vector3(0f, 0f, 0.1f));
            // The control part decides which vessel is active after the split.
            host.Vessel.referenceTransformPart = droneInControl ? drone : carrier;
            host.StartParts();
            host.Frame();
            ModuleROPPLaunchPylon pm = Pylon(pylon);
            var separations = new List<EventReport>();
            System.Action<EventReport> onSeparation = separations.Add;
            // The handler is removed in finally so the static event does not keep it for later
            // tests.
            GameEvents.onStageSeparation.Add(onSeparation);
            try
            {
                KspHost.PressEvent(pylon, "Decouple");
                host.Frame(3);
            }
            finally
            {
                GameEvents.onStageSeparation.Remove(onSeparation);
            }

            Assert.NotSame(host.Vessel, drone.vessel);
            Assert.All(new[] { carrier, pylon, brace }, p => Assert.Same(host.Vessel, p.vessel));
            Assert.Same(pylon, separations.Single().origin);
            // Equal and opposite pushes of 10 along z.
            Assert.Equal(new Vector3(0f, 0f, 10f), drone.Rigidbody.forces.Single().Key);
            Assert.Equal(new Vector3(0f, 0f, -10f), pylon.Rigidbody.forces.Single().Key);
            Assert.Same(droneInControl ? drone.vessel : host.Vessel, FlightGlobals.ActiveVessel);
            // After release nothing is left to detach and the Decouple event is hidden.
            Assert.False(pm.PartDetaches(out _));
            Assert.False(pm.Events["Decouple"].active);
        }

        [Fact]
        public void PylonHungUnderItsLoadLeavesWithTheCarrier()
        {
            using var host = new KspHost(false);
            Part drone = host.BuildPart("ROPP_ProceduralPropeller");
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            Part carrier = host.BuildPart("ROPP_ProceduralPropeller");
            // The drone is the root, the pylon hangs from it by its release node, and the carrier
            // sits under the pylon's mount.
            host.Attach(pylon, "release", drone, "top");
            host.Attach(carrier, "bottom", pylon, "mount");
            host.StartParts();
            host.Frame();

            KspHost.PressEvent(pylon, "Decouple");
            host.Frame(3);

            // The drone keeps the original vessel while the pylon leaves with the carrier.
            Assert.Same(host.Vessel, drone.vessel);
            Assert.NotSame(host.Vessel, pylon.vessel);
            Assert.Same(carrier.vessel, pylon.vessel);
            Assert.Equal(new Vector3(0f, 0f, 10f), drone.Rigidbody.forces.Single().Key);
        }

        [Fact]
        public void OutOfRangeShapeIsClampedAndUnknownSectionFallsBackToAerofoil()
        {
            using var host = new KspHost(true);
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            host.StartParts();
            ModuleROPPLaunchPylon pm = Pylon(pylon);
            // Each shape value is out of range, and the profile name is unknown.
            pm.pylonLength = 40f;
            pm.pylonHeight = 0f;
            pm.sweepPct = -90f;
            pm.profileName = "Wing";
            host.Frame(10);

            // Clamped to 15, 0.05 and −50; the unknown profile resets to Aerofoil.
            Assert.Equal(15f, pm.pylonLength);
            Assert.Equal(0.05f, pm.pylonHeight);
            Assert.Equal(-50f, pm.sweepPct);
            Assert.Equal("Aerofoil", pm.profileName);
            // The node uses the clamped values: y is 0.5 × 15 = 7.5, and z is the 0.05 minimum
            // height.
            Assert.Equal(new Vector3(0f, 7.5f, 0.05f), pylon.FindAttachNode("release").position);
        }
    }
}
