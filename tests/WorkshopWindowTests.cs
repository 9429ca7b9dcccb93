/*
 * Tests the engine workshop window through the KspHost harness: each test builds propeller parts,
 * starts them, advances frames and presses the part's open event. It then clicks GUI items by text
 * and tooltip, and checks the drawn GUI.Items list, the input lock stack, the audio sources and
 * the module's fields. Each test owns a host inside a using block. Event.current.mousePosition is
 * static shared state, so tests that move it to screen centre set it back to zero before they end.
 */
using System.Linq;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

namespace ROPlanesPlus.Tests
{
    public class WorkshopWindowTests
    {
        /// <summary>
        /// Lock id the window is expected to hold in InputLockManager.lockStack while the mouse is
        /// over it, and to drop when it closes.
        /// </summary>
        private const string LockId = "ROPP_EngineWorkshop";
        /// <summary>
        /// Tooltips passed with the button text to host.Click; they must match the window's strings
        /// exactly.
        /// </summary>
        private const string SpeedTip = "Faster-revving engines make more power from the same cylinders.";
        private const string ListenTip =
            "Play this engine starting from cold, idling, running up to full power, throttling back and shutting down.";

        private static ModuleProceduralPropeller Engine(Part part) => part.FindModuleImplementing<ModuleProceduralPropeller>();

        /// <summary>
        /// True while any GUI item of kind "window" was drawn.
        /// </summary>
        private static bool WindowShown => GUI.Items.Any(i => i.kind == "window");

        /// <summary>
        /// Exact whole-text match, not a substring search.
        /// </summary>
        private static bool Shows(string text) => GUI.Items.Any(i => i.text == text);

        /// <summary>Builds the scene's engines, starts them and opens the workshop on the first.</summary>
        private static Part[] Open(KspHost host, int engines = 1)
        {
            // All parts are built before StartParts, so every engine exists when the scene starts.
            Part[] parts = Enumerable.Range(0, engines).Select(_ => host.BuildPart("ROPP_ProceduralPropeller")).ToArray();
            host.StartParts();
            host.Frame();
            // Keeps the pointer at the corner so opening takes no input lock; the toggle test
            // relies on an empty lock stack right after opening.
            Event.current.mousePosition = Vector2.zero;
            // The workshop always opens on the first part built.
            KspHost.PressEvent(parts[0], "OpenWorkshopEvent");
            host.Frame();
            return parts;
        }

        private static void ClickCard(KspHost host, string displayName)
        {
            // Preset cards are buttons whose text starts with the bold name and a newline. First
            // throws InvalidOperationException when no such button is drawn, which the career test
            // relies on.
            GUIItem card = GUI.Items.First(i => i.kind == "button" && i.text.StartsWith("<b>" + displayName + "</b>\n"));
            host.Click(card.text, card.tooltip);
        }

        private static string LastChange() =>
            GUI.Items.SkipWhile(i => i.text != "LAST CHANGE").Skip(1).First().text;

        /// <summary>
        /// Runs once in the editor and once in flight.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WorkshopButtonTogglesWindowAndLocksInputOnlyUnderMouse(bool editor)
        {
            using var host = new KspHost(editor);
            Part part = Open(host)[0];

            Assert.True(WindowShown);
            Assert.True(Shows("P&W R-2800 Double Wasp"));
            Assert.Empty(InputLockManager.lockStack);
            // The lock appears only after a frame drawn with the pointer at screen centre.
            Event.current.mousePosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            host.Frame();
            Assert.True(InputLockManager.lockStack.ContainsKey(LockId));

            // Pressing the same part event again closes the window and releases the lock.
            KspHost.PressEvent(part, "OpenWorkshopEvent");
            host.Frame();
            Assert.False(WindowShown);
            Assert.Empty(InputLockManager.lockStack);

            KspHost.PressEvent(part, "OpenWorkshopEvent");
            host.Frame();
            Assert.True(InputLockManager.lockStack.ContainsKey(LockId));
            // The Close button releases the lock too, with no extra frame needed.
            host.Click("Close", "Close the workshop.");
            Assert.False(WindowShown);
            Assert.Empty(InputLockManager.lockStack);
            Event.current.mousePosition = Vector2.zero;
        }

        [Fact]
        public void DestroyedPartClosesWorkshopAndReleasesLock()
        {
            using var host = new KspHost(true);
            Part part = Open(host)[0];
            Event.current.mousePosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            host.Frame();
            Assert.True(InputLockManager.lockStack.ContainsKey(LockId));

            // host.Frame(2) gives the window frames in which to see that its part is gone.
            UnityEngine.Object.Destroy(part.gameObject);
            host.Frame(2);

            Assert.False(WindowShown);
            Assert.Empty(InputLockManager.lockStack);
            Event.current.mousePosition = Vector2.zero;
        }

        [Fact]
        public void EditorTabsReshapeTheEngine()
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = Engine(Open(host)[0]);

            // The Turboprop tab hides piston cards, and All brings them back before the card is
            // clicked.
            host.Click("Turboprop");
            Assert.DoesNotContain(GUI.Items, i => i.text.StartsWith("<b>Rolls-Royce Merlin 66</b>"));
            host.Click("All");
            ClickCard(host, "Rolls-Royce Merlin 66");
            Assert.Equal("Merlin66", m.selectedPreset);
            Assert.True(Shows("Historical engine  ·  Spitfire LF.IX"));
            // Frames pass before cowlDiameter is read, so the comparison below uses the value
            // after the preset has been applied.
            host.Frame(6);
            float cowl = m.cowlDiameter;

            ClickCard(host, "Build your own engine");
            host.Frame(6);
            Assert.Equal("Custom", m.selectedPreset);
            Assert.Equal(cowl, m.cowlDiameter); // the historical engine is the starting point
            Assert.True(Shows("ENGINE SPEED"));
            float rpm = m.maxEngineRPM;
            host.Click("-", SpeedTip);
            // One "-" press on engine speed lowers maxEngineRPM by exactly 50.
            Assert.Equal(rpm - 50f, m.maxEngineRPM);
            // The supercharger option is matched by its full rich text; the Turbocharger choice
            // sets aspirationIndex 4.
            host.Click("<b>Turbocharger</b>  <size=11><color=#9fb2c4>exhaust turbine: full power very high (bombers)</color></size>");
            Assert.Equal(4, m.aspirationIndex);

            host.Click("Propeller", "Propeller size, blades and contra-rotation.");
            // The blade-count buttons carry an empty tooltip.
            host.Click("6", "");
            host.Click("Contra-rotating pair", "Two propellers on one shaft spinning opposite ways: no torque, and the rear one recovers the swirl of the front one.");
            Assert.Equal(6, m.bladeCount);
            Assert.True(m.isContraRotating);

            host.Click("Paint", "Paint schemes and your own colours.");
            // Paint swatches are buttons with empty text, picked out by their tooltip.
            host.Click("", "Custom Paint");
            host.Click("", "Royal Blue");
            host.Click("Gloss");
            Assert.Equal("Custom Paint", m.liveryName);
            // Royal Blue stores the cowl colour as hex 1E46A0, and Gloss is finish 2.
            Assert.Equal("1E46A0", m.paintCowl);
            Assert.Equal(2, m.paintFinish);

            host.Click("Options", "Cowling size, nacelle, mounting and realism options.");
            host.Click("Choose my own size", "Set the diameter yourself, e.g. to match a fuselage ring.");
            host.Click("Pusher (propeller behind)");
            Assert.False(m.autoCowl);
            Assert.True(m.isPusher);
        }

        [Fact]
        public void UndoAllPutsBackTheDesignFromOpening()
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = Engine(Open(host)[0]);
            // The serialized design at opening is the baseline that Undo all must restore
            // string-for-string.
            string opened = m.SaveDesign().ToString();

            ClickCard(host, "P&W R-4360 Wasp Major");
            host.Click("Propeller", "Propeller size, blades and contra-rotation.");
            host.Click("3", "");
            host.Click("Paint", "Paint schemes and your own colours.");
            host.Click("", "Night Fighter Black");
            host.Frame(10);
            Assert.NotEqual(opened, m.SaveDesign().ToString());

            host.Click("Undo all", "Put the engine back the way it was when you opened the workshop.");
            host.Frame(10);

            Assert.Equal(opened, m.SaveDesign().ToString());
            // After undoing, exactly eight effect lines read "no change".
            Assert.Equal(8, GUI.Items.Count(i => i.text == "<color=#5d6874>no change</color>"));
            Assert.StartsWith("<b>Undo all changes</b>\n", LastChange());
        }

        [Fact]
        public void ChangeSummaryWordsEachEffectByWhetherItIsBetter()
        {
            using var host = new KspHost(true);
            Open(host);
            // Placeholder shown before anything has been changed.
            Assert.Equal("Change something to see what it does to the engine.", LastChange());

            ClickCard(host, "P&W R-4360 Wasp Major");
            host.Frame(10);
            string summary = LastChange();
            Assert.StartsWith("<b>Loaded P&W R-4360 Wasp Major</b>\n", summary);
            // Better effects are green and worse ones red. Loading the R-4360 over the opening
            // R-2800 is expected to read 67% more power, with a heavier weight of any percentage.
            Assert.Contains("<color=#7fe08a>67% more power</color>", summary);
            Assert.Matches("<color=#ff8a7a>\\d+% heavier</color>", summary);
            // No power-to-weight line is expected in this summary.
            Assert.DoesNotContain("power-to-weight", summary);
            Assert.Contains(GUI.Items, i => i.text == "<color=#7fe08a>67% more power</color>");

            host.Click("Propeller", "Propeller size, blades and contra-rotation.");
            host.Click("Scimitar");
            host.Frame(10);
            // A looks-only change such as blade shape is reported with no effect lines.
            Assert.Equal("<b>Blade shape</b>\nNo effect on performance (looks only).", LastChange());
        }

        [Fact]
        public void EngineArrowsSwitchBetweenEnginesCountingSymmetryTwinsOnce()
        {
            using var host = new KspHost(true);
            Part[] parts = Open(host, 3);
            // Parts 1 and 2 are symmetry twins, so three parts count as two engines.
            KspHost.MakeSymmetric(parts[1], parts[2]);
            // The preset is set straight on the module, and the 30 frames let the window pick it
            // up.
            Engine(parts[1]).selectedPreset = "Merlin66";
            host.Click("Propeller", "Propeller size, blades and contra-rotation.");
            host.Frame(30);
            Assert.True(Shows("Engine 1/2"));

            // The arrows keep the current tab (BLADES stays shown) and wrap: next from 2/2 goes to
            // 1/2, and previous from 1/2 goes to 2/2.
            host.Click(">", "Next engine on this craft.");
            Assert.True(Shows("Rolls-Royce Merlin 66"));
            Assert.True(Shows("Engine 2/2"));
            Assert.True(Shows("BLADES"));
            host.Click(">", "Next engine on this craft.");
            Assert.True(Shows("Engine 1/2"));
            host.Click("<", "Previous engine on this craft.");
            Assert.True(Shows("Engine 2/2"));
        }

        /// <summary>
        /// True if any AudioSource, optionally only the one with the given name, is playing at a
        /// volume above zero.
        /// </summary>
        private static bool Playing(string source = null) => UnityEngine.Resources.FindObjectsOfTypeAll<AudioSource>()
            .Any(a => (source == null || a.name == source) && a.isPlaying && a.volume > 0f);

        [Fact]
        public void ListenPlaysTheEngineFromColdThroughFullPowerAndStopsByItself()
        {
            using var host = new KspHost(true);
            Open(host);

            host.Click("Listen", ListenTip);
            Assert.True(Shows("Stop sound"));
            bool cranked = false, fullPower = false;
            // Runs up to 3000 frames until the Listen button returns, which means the preview
            // ended by itself. Each frame it samples whether the crank and high sources were
            // heard.
            for (int i = 0; i < 3000 && !Shows("Listen"); i++)
            {
                host.Frame();
                cranked |= Playing("ROPP_crank");
                fullPower |= Playing("ROPP_high");
            }

            Assert.True(cranked);
            Assert.True(fullPower);
            Assert.True(Shows("Listen"));
            // Once the preview has finished, no source is audible.
            Assert.False(Playing());
        }

        [Theory]
        [InlineData("Stop sound", ListenTip)]
        [InlineData("Close", "Close the workshop.")]
        public void StopSoundOrClosingSilencesThePreview(string button, string tip)
        {
            using var host = new KspHost(true);
            Open(host);
            host.Click("Listen", ListenTip);
            // host.Run(10f) advances the preview until it is audible before the stop button is
            // tried.
            host.Run(10f);
            Assert.True(Playing());

            host.Click(button, tip);

            Assert.False(Playing());
            Assert.False(Shows("Stop sound"));
        }

        [Fact]
        public void CockpitShowsLiveEngineAndItsButtonsActOnTheModule()
        {
            using var host = new KspHost(false);
            Part part = Open(host)[0];
            ModuleProceduralPropeller m = Engine(part);
            // In flight the window shows a cockpit status line, which starts as shut down.
            Assert.True(Shows("<color=#9aa6b2>SHUT DOWN</color>"));
            KspHost.PressEvent(part, "Activate");
            // Full throttle through the vessel's control state, then 20 units of host run time for
            // the engine to spool.
            host.Vessel.ctrlState.mainThrottle = 1f;
            host.Run(20f);

            Assert.True(Shows("<color=#7fe08a>RUNNING</color>"));
            Assert.True(m.CurrentLiveState.propRPM > 0f);
            // RPM (N0) and thrust (F1 kN) must be drawn from the same live values the module
            // reports.
            Assert.True(Shows(string.Format("{0:N0} rpm", m.CurrentLiveState.propRPM)));
            Assert.True(Shows(string.Format("{0:F1} kN", m.LiveThrustKN)));
            host.Click("Engage WEP", "War Emergency Power: extra power for up to 5 minutes.");
            Assert.True(m.wepEngaged);
            Assert.True(Shows("<color=#7fe08a>RUNNING</color>   <color=#ff8a4a>WEP</color>"));
            // Feathering also disengages WEP, and the button then offers Unfeather.
            host.Click("Feather", "Turn the blades edge-on to stop a dead engine's propeller dragging.");
            Assert.True(m.isFeathered);
            Assert.False(m.wepEngaged);
            Assert.True(Shows("Unfeather"));
            // The default piston engine offers no reverse pitch; the turboprop test below shows
            // it.
            Assert.DoesNotContain(GUI.Items, i => i.text == "Reverse pitch");

            host.Click("Engine info", "What this engine is and how it performs.");
            Assert.Contains(GUI.Items, i => i.text.StartsWith("Flew in: F4U-4 Corsair."));
            Assert.Contains(GUI.Items, i => i.text.StartsWith("AvGas, about "));
        }

        [Fact]
        public void TurbopropCockpitReversesPitch()
        {
            using var host = new KspHost(false);
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            ModuleProceduralPropeller m = Engine(part);
            // The preset is set before StartParts, unlike in the Open helper, so the engine starts
            // as a T56 turboprop.
            m.selectedPreset = "T56";
            host.StartParts();
            host.Frame();
            KspHost.PressEvent(part, "OpenWorkshopEvent");
            host.Frame();

            host.Click("Reverse pitch", "Reverse the blades to brake after landing.");

            Assert.True(m.isReversed);
            // The status line joins the run state and the reverse-pitch tag.
            Assert.True(Shows("<color=#9aa6b2>SHUT DOWN</color>   <color=#66ccff>REVERSE PITCH</color>"));
            Assert.True(Shows("Normal pitch"));
        }

        [Fact]
        public void QuickRepeatsOfOneControlCountAsOneChange()
        {
            using var host = new KspHost(true);
            Open(host);
            host.Click("Engine", "Engine type, cylinders, power and supercharger.");
            // Two quick presses are merged into one change: two 50 rpm steps read together as 4%
            // less power.
            host.Click("-", SpeedTip);
            host.Click("-", SpeedTip);
            host.Frame(10);
            Assert.Contains("<color=#ff8a7a>4% less power</color>", LastChange());

            // After two units of run time, a new press starts its own change, reported as 2% less
            // power.
            host.Run(2f);
            host.Click("-", SpeedTip);
            host.Frame(10);
            Assert.StartsWith("<b>Engine speed</b>\n", LastChange());
            Assert.Contains("<color=#ff8a7a>2% less power</color>", LastChange());
        }

        [Fact]
        public void SwitchingEnginesStartsAFreshChangeEvenOnTheSameControl()
        {
            using var host = new KspHost(true);
            Part[] parts = Open(host, 2);
            // The second engine is a different preset.
            Engine(parts[1]).selectedPreset = "R4360";
            host.Frame(30);
            host.Click("Engine", "Engine type, cylinders, power and supercharger.");
            host.Click("-", SpeedTip);
            // Moving to the next engine ends the merge window, so this press counts alone as 2%
            // even on the same control.
            host.Click(">", "Next engine on this craft.");
            host.Click("-", SpeedTip);
            host.Frame(10);

            Assert.Contains("<color=#ff8a7a>2% less power</color>", LastChange());
        }

        [Fact]
        public void CareerLocksTurbopropCardsUntilTheirTechIsResearched()
        {
            using var host = new KspHost(true);
            // Career mode with a fresh R&D instance in which nothing is researched yet.
            HighLogic.CurrentGame.Mode = Game.Modes.CAREER;
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            ModuleProceduralPropeller m = Engine(Open(host)[0]);

            Assert.Contains(GUI.Items, i => i.text.EndsWith("<color=#ff8a7a>Unlocks with Mature Supersonic (1952-58)</color></size>"));
            // The locked T56 is drawn without a clickable card button of that name, so ClickCard
            // throws and the preset stays R2800.
            Assert.Throws<System.InvalidOperationException>(() => ClickCard(host, "Allison T56"));
            Assert.Equal("R2800", m.selectedPreset);
            host.Click("Engine", "Engine type, cylinders, power and supercharger.");
            // On the Engine tab, the Turboprop type button is drawn disabled.
            Assert.Contains(GUI.Items, i => i.text.StartsWith("<b>Turboprop</b>") && !i.enabled);

            // Adding the tech id unlocks the card, which is reached again through the Engines tab.
            ResearchAndDevelopment.Instance.researched.Add("matureSupersonic");
            host.Click("Engines", "Pick a real historical engine.");
            ClickCard(host, "Allison T56");
            Assert.Equal("T56", m.selectedPreset);
        }
    }
}
