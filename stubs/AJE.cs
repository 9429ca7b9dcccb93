// A plain stand-in for the AJE mod's propeller engine module (ModuleEnginesAJEPropeller), not AJE's solver:
// it holds the fields the mod writes and reads by reflection, counts SetUnits and CreateEngine, and keeps what
// SetTweaks and SetFeather are given. Nothing here computes power, thrust or RPM; a field reads back only what
// the mod (or a test, in the solver's place) wrote into it.

public class ModuleEnginesAJEPropeller : ModuleEngines
{
    /// <summary>The live propeller solver that CreateEngine builds.</summary>
    public class Solver
    {
        public double propRPM;
        public Propeller propJSB = new Propeller();
        /// <summary>Ct, Cp, VolE and MachPow tweaks from the last SetTweaks call; null until it is called.</summary>
        public double[] tweaks;

        public void SetTweaks(double ct, double cp, double volE, double machPow) =>
            tweaks = new[] { ct, cp, volE, machPow };
    }

    /// <summary>The propeller object inside the solver.</summary>
    public class Propeller
    {
        public bool Feathered;
        public double RPM;
        public int featherCalls;

        public void SetFeather(bool feather)
        {
            Feathered = feather;
            featherCalls++;
        }
    }

    public class Piston
    {
        public int _boostMode;
    }

    public bool useOxygen, useHP, useInHg, turbo;
    public double power, displacement, compression, minRPM, maxRPM, gearratio, BSFC, coolerEffic, coolerMin,
        ramAir, exhaustThrust, meredithEffect, boost0, rated0, boost1, rated1, cost1, switchAlt, wastegateMP, propDiam;
    public string propName;
    public float CtTweak, CpTweak, VolETweak, MachPowTweak;
    public float propRPM, propPitch, brakeShaftPower, manifoldPressure;
    public Solver solverProp;
    public Piston pistonEngine;
    public int setUnitsCalls, createEngineCalls;

    public void SetUnits() => setUnitsCalls++;

    public void CreateEngine()
    {
        createEngineCalls++;
        solverProp = new Solver();
        pistonEngine = new Piston();
    }
}
