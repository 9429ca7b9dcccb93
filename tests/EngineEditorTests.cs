using ROPlanesPlus;
using ROPlanesPlusExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROPlanesPlus.Tests
{
    public class EngineEditorTests
    {
        [Fact]
        public void R2800PresetEvaluatesToThrustOnAvGas()
        {
            using var host = new KspHost(true);
            var m = host.BuildPart("ROPP_ProceduralPropeller").FindModuleImplementing<ModuleProceduralPropeller>();
            m.selectedPreset = "R2800";

            PropellerPerformanceMetrics metrics = PropellerPhysicsEngine.Evaluate(m);

            Assert.True(metrics.staticThrustKn > 0f);
            Assert.Equal("AvGas", metrics.fuelResourceName);
        }
    }
}
