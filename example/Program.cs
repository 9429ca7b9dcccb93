using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ROPlanesPlus;
using UnityEngine;

namespace ROPlanesPlusExample
{
    /// <summary>
    /// The short example: the editor scene (engine and pylon built, the workshop opened through the part's
    /// button), then a flight (the engine started, run up and feathered; the pylon released). Every value
    /// printed comes from the mod's own code running on the stand-in. "--aje" builds the engine with AJE's
    /// propeller module in place of ModuleEngines.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            bool aje = args.Contains("--aje");
            Editor(aje);
            Flight(aje);
            KspHost.Reset();
        }

        private static void Editor(bool aje)
        {
            Console.WriteLine("=== Editor" + (aje ? " (AJE)" : ""));
            var host = new KspHost(true) { WithAJE = aje };
            Part engine = host.BuildPart("ROPP_ProceduralPropeller");
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            host.StartParts();
            host.Frame(5);

            var prop = engine.FindModuleImplementing<ModuleProceduralPropeller>();
            var eng = engine.FindModuleImplementing<ModuleEngines>();
            Console.WriteLine("Engine: " + prop.engineNameDisplay);
            Console.WriteLine("Spec:   " + prop.specDisplay);
            Console.WriteLine("Mass {0:F3} t, cost {1:F0}", host.PartMass(engine), host.PartCost(engine));
            Console.WriteLine("Cowl vertices {0}, front blade vertices {1}",
                Vertices(engine, "CowlingMesh"), Vertices(engine, "FrontBladesMesh"));
            Console.WriteLine("ModuleEngines maxThrust {0:F2} kN, fuel {1}", eng.maxThrust,
                string.Join(", ", eng.propellants.Select(p => p.name + " x" + p.ratio.ToString("0.###"))));
            if (aje) PrintAJE(eng);

            KspHost.PressEvent(engine, "OpenWorkshopEvent");
            host.Frame(2);
            Console.WriteLine("--- Engine Workshop");
            foreach (GUIItem item in GUI.Items.Where(i => i.text.Length > 0).Take(30))
                Console.WriteLine("  " + item.ToString().Replace("\n", " / "));

            var pm = pylon.FindModuleImplementing<ModuleROPPLaunchPylon>();
            Console.WriteLine("Pylon: mass {0}, release node at {1}", pm.massDisplay, pylon.FindAttachNode("release").position);
        }

        private static void Flight(bool aje)
        {
            Console.WriteLine("=== Flight" + (aje ? " (AJE)" : ""));
            var host = new KspHost(false) { WithAJE = aje };
            Part carrier = host.BuildPart("ROPP_ProceduralPropeller");
            Part pylon = host.BuildPart("ROPP_LaunchPylon");
            Part drone = host.BuildPart("ROPP_ProceduralPropeller");
            host.Attach(pylon, "mount", carrier, "bottom");
            host.Attach(drone, "top", pylon, "release");
            host.Vessel.referenceTransformPart = drone;
            host.StartParts();
            host.Frame();

            var prop = carrier.FindModuleImplementing<ModuleProceduralPropeller>();
            var eng = carrier.FindModuleImplementing<ModuleEngines>();
            KspHost.PressEvent(carrier, "Activate");
            EnginePhase last = (EnginePhase)(-1);
            for (int i = 0; i < 1500 && !(last == EnginePhase.Running && i > 400); i++)
            {
                host.Frame();
                if (prop.LivePhase == last) continue;
                last = prop.LivePhase;
                Console.WriteLine("  t={0,5:F2} s  phase {1}, prop {2:F0} rpm", Time.time, last, prop.CurrentLiveState.propRPM);
            }
            host.Vessel.ctrlState.mainThrottle = 1f;
            host.Run(20f);
            Console.WriteLine("Full throttle: prop {0:F0} rpm, thrust {1:F1} kN, power {2} | propeller {3}",
                prop.CurrentLiveState.propRPM, prop.LiveThrustKN, prop.powerDisplay, prop.propDisplay);
            if (aje) PrintAJE(eng);

            KspHost.PressEvent(carrier, "ToggleFeatherEvent");
            host.Run(5f);
            Console.WriteLine("Feathered: {0}, pitch {1:F1} deg, prop {2:F0} rpm", prop.isFeathered,
                prop.CurrentLiveState.bladePitchDeg, prop.CurrentLiveState.propRPM);
            if (aje) PrintAJE(eng);

            var pm = pylon.FindModuleImplementing<ModuleROPPLaunchPylon>();
            Console.WriteLine("Pylon releases: " + string.Join(", ", pm.ReleasedParts().Select(p => p.partName + "#" + p.persistentId)));
            KspHost.PressEvent(pylon, "Decouple");
            host.Frame(3);
            Console.WriteLine("Released {0}#{1} onto '{2}'; pylon stays on '{3}'; in control: '{4}'", drone.partName,
                drone.persistentId, drone.vessel.vesselName, pylon.vessel.vesselName, FlightGlobals.ActiveVessel.vesselName);
        }

        private static void PrintAJE(ModuleEngines eng)
        {
            Type t = eng.GetType();
            string[] names = { "power", "displacement", "gearratio", "BSFC", "propName", "propDiam", "CtTweak", "CpTweak", "propRPM", "brakeShaftPower" };
            Console.WriteLine("AJE " + t.Name + ": " + string.Join(", ", names.Select(n => n + "=" + t.GetField(n)?.GetValue(eng))));
            if (eng is ModuleEnginesAJEPropeller a && a.solverProp != null)
                Console.WriteLine("AJE CreateEngine x{0}; SetTweaks({1}); solver {2:F0} rpm, prop {3:F0} rpm, Feathered {4}",
                    a.createEngineCalls, a.solverProp.tweaks == null ? "not called" : string.Join(", ", a.solverProp.tweaks.Select(v => v.ToString("0.###"))),
                    a.solverProp.propRPM, a.solverProp.propJSB.RPM, a.solverProp.propJSB.Feathered);
        }

        private static int Vertices(Part part, string transform) =>
            part.FindModelTransform(transform).GetComponent<MeshFilter>().sharedMesh.vertexCount;
    }
}
