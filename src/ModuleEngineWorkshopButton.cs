/*
 * Adds an editor and flight context-menu button that opens or closes the engine workshop window
 * for this part's procedural propeller module.
 */
namespace ROPlanesPlus
{
    /// <summary>
    /// Opens/closes the engine-workshop window for the part's propeller.
    /// </summary>
    public class ModuleEngineWorkshopButton : PartModule
    {
        [KSPEvent(guiActiveEditor = true, guiActive = true, guiName = "<b><color=#FFB040>Open Engine Workshop</color></b>")]
        public void OpenWorkshopEvent()
        {
            var prop = part.FindModuleImplementing<ModuleProceduralPropeller>();
            // A part without a propeller module ignores the click.
            if (prop != null)
                EngineWorkshopWindow.Toggle(prop);
        }

        public override string GetInfo() => string.Empty;
    }
}
