/*
 * Builds a settings page in an outside settings window, reached only through reflection, with one
 * control for each setting, and keeps that page and settings.cfg in agreement. Make finds the
 * window through its Register method and lays the controls out under headings, moving between the
 * simple and advanced parts as each control asks. It then fills the controls from Settings and
 * hooks Changed to the window's change event. Changed reads every control back into Settings and
 * sets a due time one second ahead; Tick writes the file once that time has passed, and Flush
 * writes at once when a write is pending. The methods share state through the static fields, and
 * while the window object is null every public method after Make does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using UnityEngine;

namespace VolumetricExplosions
{
    // The mod's page in Keystone's settings window, found and filled by reflection so
    // that Keystone stays optional. Its controls show the values settings.cfg is read
    // into; a change on the page is taken at once and written into settings.cfg a
    // second later, a line at a time.
    //
    // Where Keystone's window is not there, or its members are not found, there is no
    // page and the settings settings.cfg holds are used unchanged.
    internal static class Page
    {
        /// <summary>
        /// Every control that has been made, in page order. FromSettings, Changed and Write all
        /// walk this list, and the lines Write adds to the file come out in this order.
        /// </summary>
        private static readonly List<One> all = new List<One>();
        /// <summary>
        /// Invariant culture, so numbers are written and converted with a dot as the decimal sign
        /// whatever the game's locale is.
        /// </summary>
        private static readonly CultureInfo Plain = CultureInfo.InvariantCulture;
        /// <summary>
        /// The words written to settings.cfg for the wind choice, indexed by Settings.Breeze. Their
        /// order must match the options handed to the Choice control in Make.
        /// </summary>
        private static readonly string[] Breezes = { "still", "as it comes", "always some" };
        /// <summary>
        /// The object that Register returned, or null while there is no page. Every method below
        /// checks it before it touches the window.
        /// </summary>
        private static object mod;
        /// <summary>
        /// Set before the try in Make, so a failed attempt is not repeated on a later call.
        /// </summary>
        private static bool made;
        /// <summary>
        /// True while FromSettings pushes values into the controls, so that Changed ignores the
        /// change events this raises.
        /// </summary>
        private static bool syncing;
        /// <summary>
        /// The moment, in real seconds since start, at which settings.cfg is due to be written; -1
        /// means nothing is pending. Because it uses real time, the delay keeps running while the
        /// game's time scale is slowed or stopped.
        /// </summary>
        private static float writeAt = -1f;

        /// <summary>
        /// One setting, seen both as a control on the page and as a line in settings.cfg.
        /// </summary>
        private sealed class One
        {
            /// <summary>
            /// The setting's name. It is the control's id and the key of its line in settings.cfg,
            /// and it is what Write matches lines against.
            /// </summary>
            public string Key;
            /// <summary>
            /// True puts the control in the window's advanced part, through AdvancedIf.
            /// </summary>
            public bool Fine;
            /// <summary>
            /// Reads the value in use from Settings, boxed, so every kind of control fits the same
            /// type.
            /// </summary>
            public Func<object> Get;
            /// <summary>
            /// Unboxes the control's value and stores it in Settings. The cast must match the boxed
            /// type exactly, or it throws.
            /// </summary>
            public Action<object> Set;
            /// <summary>
            /// The text written after "key = " in settings.cfg.
            /// </summary>
            public Func<string> Written;
            /// <summary>
            /// Holds the argument array for the window's factory method until Bank calls it, and
            /// from then on the control that call returned.
            /// </summary>
            public object Made;
            /// <summary>
            /// The control's Value property, looked up on the control's runtime type and read or
            /// written as object.
            /// </summary>
            public PropertyInfo Value;
        }

        /// <summary>
        /// Wraps a bool setting so that it can be placed on the page and written to the file.
        /// </summary>
        private static One Toggle(string key, string label, bool installed,
            Func<bool> get, Action<bool> set, string hint, bool fine = false)
        {
            One one = new One();
            one.Key = key;
            one.Fine = fine;
            one.Get = delegate { return get(); };
            // Unboxes to bool, so the control's Value must hold a bool for this to work.
            one.Set = delegate(object v) { set((bool)v); };
            // Always lowercase "true" or "false".
            one.Written = delegate { return get() ? "true" : "false"; };
            // The layout Bank reads: 0 kind, 1 label, 2 value as installed, 3 hint.
            one.Made = new object[] { "toggle", label, installed, hint };
            return one;
        }

        /// <summary>
        /// Wraps a float setting. Here least and most are the slider's ends and decimals its
        /// precision; setters that store ints round the float themselves.
        /// </summary>
        private static One Slider(string key, string label, float installed, float least,
            float most, int decimals, Func<float> get, Action<float> set, string hint,
            bool fine = false)
        {
            One one = new One();
            one.Key = key;
            one.Fine = fine;
            one.Get = delegate { return get(); };
            // Unboxes to float, so the control's Value must hold a float.
            one.Set = delegate(object v) { set((float)v); };
            one.Written = delegate
            {
                float value = get();
                // With decimals 0 the value is rounded to a whole number, so 30000.4 gives
                // "30000". Otherwise up to three decimals are written with no trailing zeros,
                // whatever decimals is: 1.6 gives "1.6", 0.45 gives "0.45", and 2 gives "2".
                return value.ToString(decimals == 0 ? "0" : "0.###", Plain);
            };
            // The layout Bank reads: 0 kind, 1 label, 2 installed, 3 least, 4 most, 5 decimals, 6
            // hint.
            one.Made = new object[] { "slider", label, installed, least, most, decimals, hint };
            return one;
        }

        public static void Make()
        {
            // Only the first call does any work, whether it succeeded or not.
            if (made)
            {
                return;
            }
            made = true;
            try
            {
                // Looks for the type in this mod's own assembly first, and then in any loaded
                // assembly whose simple name is "Keystone", stopping at the first one that has it.
                Type kit = typeof(Page).Assembly.GetType("Keystone.Kit", false);
                if (kit == null)
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (assembly.GetName().Name == "Keystone")
                        {
                            kit = assembly.GetType("Keystone.Kit", false);
                            if (kit != null)
                            {
                                break;
                            }
                        }
                    }
                }
                if (kit == null)
                {
                    return;
                }
                // Looked up by its exact parameter list of three strings: title, version and
                // description. Any other overload is not found.
                MethodInfo register = kit.GetMethod("Register", new Type[] { typeof(string), typeof(string), typeof(string) });
                if (register == null)
                {
                    return;
                }
                // Static call, with a null target; its result is the window object every later
                // reflection call targets.
                mod = register.Invoke(null, new object[] {
                    "Volumetric Explosions",
                    "0.12.0",
                    "Explosions, fire and smoke made of a small simulation: fireballs, smoke that billows, drifts in the wind and is pushed about by what goes through it, shock fronts, debris, burn marks. The same settings as settings.cfg in its PluginData folder: a change here is written there. Some take effect at the next flight." });
                if (mod == null)
                {
                    return;
                }
                // Every factory method and member below is looked up on the runtime type of the
                // returned object.
                Type window = mod.GetType();
                // Each factory is matched by its exact parameter list, so a different signature
                // leaves that method null.
                MethodInfo toggle = window.GetMethod("Toggle", new Type[] { typeof(string), typeof(string), typeof(bool), typeof(string) });
                MethodInfo slider = window.GetMethod("Slider", new Type[] { typeof(string), typeof(string), typeof(float), typeof(float), typeof(float), typeof(string), typeof(int), typeof(string) });
                MethodInfo choice = window.GetMethod("Choice", new Type[] { typeof(string), typeof(string), typeof(int), typeof(string[]), typeof(string) });
                MethodInfo heading = window.GetMethod("Heading", new Type[] { typeof(string) });
                MethodInfo advanced = window.GetMethod("Advanced", Type.EmptyTypes);
                MethodInfo simple = window.GetMethod("Simple", Type.EmptyTypes);
                // Toggle, Slider, Choice and Heading are required. Advanced and Simple may be
                // missing, and then AdvancedIf never switches and every control goes into one
                // part.
                if (toggle == null || slider == null || choice == null || heading == null)
                {
                    return;
                }
                // Tracks the part, simple or advanced, that the window is adding to. It starts as
                // simple and is updated only through AdvancedIf.
                bool fineNow = false;
                // Also kept in a local, because its control is handed to the window's Switch
                // property further down.
                One enabled = Toggle("enabled", "Volumetric Explosions", true,
                    delegate { return Settings.Enabled; }, delegate(bool v) { Settings.Enabled = v; },
                    "Off: the game's own explosions, from the next flight.");
                Bank(enabled, ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("How they look", ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("quality", "Quality", 1f, 0.2f, 3f, 2,
                    delegate { return Settings.Quality; }, delegate(float v) { Settings.Quality = v; },
                    "How many particles, and how finely the smoke is stepped through: 0.2 light to 3 heavy."), ref fineNow, toggle, slider, heading, advanced, simple);
                // The slider gives a float, and RoundToInt stores it as a whole count, so 30000.4
                // becomes 30000.
                Bank(Slider("max_particles", "Most particles at once", 30000f, 2000f, 120000f, 0,
                    delegate { return Settings.MaxParticles; }, delegate(float v) { Settings.MaxParticles = Mathf.RoundToInt(v); },
                    "The most particles alive in the scene at once.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("size", "How big explosions are", 1f, 0.3f, 3f, 2,
                    delegate { return Settings.Size; }, delegate(float v) { Settings.Size = v; },
                    "0.3 to 3."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("smoke", "How long smoke hangs", 1f, 0f, 4f, 2,
                    delegate { return Settings.Smoke; }, delegate(float v) { Settings.Smoke = v; },
                    "How long smoke hangs in the air: 0 none, to 4."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("thick", "How thick the smoke is", 1.6f, 0.3f, 4f, 2,
                    delegate { return Settings.Thick; }, delegate(float v) { Settings.Thick = v; },
                    "0.3 thin, to 4."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("detail", "Billows in its edge", 0.6f, 0f, 1f, 2,
                    delegate { return Settings.Detail; }, delegate(float v) { Settings.Detail = v; },
                    "How deeply the billows are cut into the edge of the smoke: 0 smooth, to 1.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("thin", "Thin smoke left out", 2f, 0f, 8f, 1,
                    delegate { return Settings.Thin; }, delegate(float v) { Settings.Thin = v; },
                    "Smoke too thin to see is not drawn (a small saving): how many 255ths of what is behind it a line of sight's smoke may hide before any of it is drawn. 0 draws all of it.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("volume", "Smoke and fire as a true volume", true,
                    delegate { return Settings.Volume; }, delegate(bool v) { Settings.Volume = v; },
                    "Off: soft sprites everywhere.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("half", "The volume drawn at half size", true,
                    delegate { return Settings.Half; }, delegate(bool v) { Settings.Half = v; },
                    "With half as many pixels each way, and enlarged: several times less work, a little softer close up. Off: at the screen's full size.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("sharp_when_fast", "At full size while the frame rate holds", true,
                    delegate { return Settings.Sharp; }, delegate(bool v) { Settings.Sharp = v; },
                    "With the volume at half size: smoke and fire that stay where they are (a blast's, a fire's, a trail's left behind) are still drawn at the screen's full size, crisp, for as long as the game keeps up the frame rate below; at half size when it does not, and tried again after a while. Off: at half size but where it covers little of the screen.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("sharp_fps", "The frame rate to hold for that", 50f, 25f, 120f, 0,
                    delegate { return Settings.SharpFps; }, delegate(float v) { Settings.SharpFps = v; },
                    "Frames a second: under this with smoke in sight, the smoke goes to half size.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("sea_billows", "Water thrown up: its billows", 0.5f, 0f, 1f, 2,
                    delegate { return Settings.SeaBillows; }, delegate(float v) { Settings.SeaBillows = v; },
                    "How deeply the billows of the water a blast at the sea throws up are cut, and how strongly they shade one another, against smoke's: 1 as smoke.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("light", "Explosions light what is round them", true,
                    delegate { return Settings.Light; }, delegate(bool v) { Settings.Light = v; },
                    "The ground and the wreck round a blast or a fire lit by it."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("debris", "Debris", true,
                    delegate { return Settings.Debris; }, delegate(bool v) { Settings.Debris = v; },
                    "Pieces of the destroyed parts thrown out."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("scorch", "Burn marks", true,
                    delegate { return Settings.Scorch; }, delegate(bool v) { Settings.Scorch = v; },
                    "Burn marks on the ground."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("shadows", "Smoke's shadow", true,
                    delegate { return Settings.Shadows; }, delegate(bool v) { Settings.Shadows = v; },
                    "Smoke throws its shadow on the ground, buildings and ships under it, in sunlight."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("shaded", "Shadows into the smoke", true,
                    delegate { return Settings.Shaded; }, delegate(bool v) { Settings.Shaded = v; },
                    "What stands in the sun (the craft, the tower, buildings, the ground) throws its shadow into the smoke nearest the camera.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("Fire", ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("embers", "Embers", true,
                    delegate { return Settings.Embers; }, delegate(bool v) { Settings.Embers = v; },
                    "A fire on the ground sends up embers, glowing bits carried up in its heat that dim and go out."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("fire_bright", "How bright the flames are", 0.45f, 0.1f, 1.5f, 2,
                    delegate { return Settings.FireBright; }, delegate(float v) { Settings.FireBright = v; },
                    "How bright a fire's folded flame is.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("fire_tall", "How tall fires burn", 1.5f, 0.5f, 3f, 2,
                    delegate { return Settings.FireTall; }, delegate(float v) { Settings.FireTall = v; },
                    "How high a fire on the ground burns, against the height its width gives its flames.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("fire_tongues", "How big its tongues are", 1f, 0.5f, 2f, 2,
                    delegate { return Settings.FireTongues; }, delegate(float v) { Settings.FireTongues = v; },
                    "The size of a fire's tongues of flame, against the fire's.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("fire_light", "How it lights its smoke", 8f, 0f, 24f, 1,
                    delegate { return Settings.FireLight; }, delegate(float v) { Settings.FireLight = v; },
                    "How strongly a fire's light falls on the smoke round it.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("Shock fronts", ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("shockwave", "Shock fronts", true,
                    delegate { return Settings.Shockwave; }, delegate(bool v) { Settings.Shockwave = v; },
                    "The shock front of a blast, in air: it bends the picture behind it as it races outward."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("bend", "How strongly they bend the picture", 1f, 0f, 2f, 2,
                    delegate { return Settings.Bend; }, delegate(float v) { Settings.Bend = v; },
                    "And jolt the camera: 0 not at all, to 2.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("shake", "They shake the camera", true,
                    delegate { return Settings.Shake; }, delegate(bool v) { Settings.Shake = v; },
                    "When a shock front reaches the camera, the camera is jolted and the whole picture gives for a moment."), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("Wind and what moves the smoke", ref fineNow, toggle, slider, heading, advanced, simple);
                // The wind setting is built by hand instead of through Bank, because its control
                // comes from Choice, which takes an index and a list of options. It is not fine
                // and comes right after a heading, so it goes into the simple part.
                One breeze = new One();
                breeze.Key = "breeze";
                breeze.Get = delegate { return Settings.Breeze; };
                // The unboxing cast needs the control's Value to be an int. The clamp keeps the
                // index in 0..2, so 5 becomes 2.
                breeze.Set = delegate(object v) { Settings.Breeze = Mathf.Clamp((int)v, 0, Breezes.Length - 1); };
                // The file gets the word, not the index: 1 is written as "as it comes". The value
                // is clamped again here in case Settings.Breeze holds something outside 0..2.
                breeze.Written = delegate { return Breezes[Mathf.Clamp(Settings.Breeze, 0, Breezes.Length - 1)]; };
                // The default index is 1, and the option words match Breezes in order.
                breeze.Made = choice.Invoke(mod, new object[] {
                    "breeze", "Wind for the smoke", 1,
                    new string[] { "still", "as it comes", "always some" },
                    "When there is a wind for smoke to drift on: still (never, whatever the weather); as it comes (still nine times in ten, mostly a light air otherwise, a strong wind very rarely; or the weather mod's wind where there is one); always some." });
                // Found the same way Bank finds Value for the other controls; the entry is added
                // to the list by hand because Bank is not used.
                breeze.Value = breeze.Made.GetType().GetProperty("Value");
                all.Add(breeze);
                Bank(Slider("wind", "How strong the wind is", 1f, 0f, 4f, 2,
                    delegate { return Settings.Wind; }, delegate(float v) { Settings.Wind = v; },
                    "Made up or the weather's: 0 always still air, to 4."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("trail_lingers", "How long engines' trails stay", 20f, 1f, 60f, 1,
                    delegate { return Settings.TrailLingers; }, delegate(float v) { Settings.TrailLingers = v; },
                    "An engine's trail stays in the air so many times as long as its own smoke lasts, thinning as it spreads.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("push", "Ships and exhaust push smoke", true,
                    delegate { return Settings.Push; }, delegate(bool v) { Settings.Push = v; },
                    "Ships and engine exhaust push smoke about.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("predict", "Smoke made finer ahead of what moves", true,
                    delegate { return Settings.Predict; }, delegate(bool v) { Settings.Predict = v; },
                    "The way each thing moving through smoke is about to go is looked ahead along, and the smoke in its way made finer before it gets there.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("wakes", "Wakes", true,
                    delegate { return Settings.Wakes; }, delegate(bool v) { Settings.Wakes = v; },
                    "What goes through smoke leaves a tunnel in it, sharp at first, that fills in again.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("vortices", "Eddies", true,
                    delegate { return Settings.Vortices; }, delegate(bool v) { Settings.Vortices = v; },
                    "The air behind what goes through smoke is left turning and carries the smoke round: eddies behind blunt things, two tubes behind wings.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("collide", "Smoke stopped by what is solid", true,
                    delegate { return Settings.Collide; }, delegate(bool v) { Settings.Collide = v; },
                    "Smoke does not pass through the ground, buildings or ships.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("Sound", ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("sound_travels", "Sound takes its time", true,
                    delegate { return Settings.SoundTravels; }, delegate(bool v) { Settings.SoundTravels = v; },
                    "The bang is heard when its sound gets to the camera (a second for every 340 metres at sea level), as the shock front does. Off: on the instant, as the game has it."), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("With BD Armory", ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory", "BD Armory's fire and smoke as volumes", true,
                    delegate { return Settings.Armory; }, delegate(bool v) { Settings.Armory = v; },
                    "With BD Armory: a burning part's fire and its smoke, a holed tank's spray, a missile's flame and the trail it leaves hanging, rockets' trails, guns' smoke, the puff and sparks where a shot strikes, a flare's trail, a smoke screen's cloud, chaff, and a nuke as a nuclear explosion, drawn in this mod's air. Only how they look: its fires still burn, its smoke still blinds its sensors, its sound and damage are its own. Off: all of them as BD Armory draws them. Nothing without BD Armory."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_ours", "Ours (off: BD Armory's own)", true,
                    delegate { return Settings.ArmoryOurs; }, delegate(bool v) { Settings.ArmoryOurs = v; },
                    "Off: BD Armory's own particles everywhere, its explosions too, at once. In flight the key flips this and says on the screen which is drawn, for setting the two side by side: B with the game's modifier key held (Alt; Option on a Mac), or the key named as armory_key in settings.cfg. Where there is no room for a volume (or no air for one) BD Armory's own are drawn either way."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("bdarmory", "BD Armory's explosions as these", true,
                    delegate { return Settings.BDArmory; }, delegate(bool v) { Settings.BDArmory = v; },
                    "With BD Armory: its shells, rockets, missiles and bombs go off as these, sized by their explosive (its sound and damage stay its own). Off: its own."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("bdarmory_most", "Most of BD Armory's a second", 40f, 0f, 400f, 0,
                    delegate { return Settings.BDArmoryMost; }, delegate(float v) { Settings.BDArmoryMost = Mathf.RoundToInt(v); },
                    "The most of BD Armory's explosions a second laid as these: past it, its own show until the second is up.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_fires", "Fires", true,
                    delegate { return Settings.ArmoryFires; }, delegate(bool v) { Settings.ArmoryFires = v; },
                    "A burning part, a fire on the ground, the flames of a missile into a tank: a fire in the air there, its smoke rising off it.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_leaks", "Leaks", true,
                    delegate { return Settings.ArmoryLeaks; }, delegate(bool v) { Settings.ArmoryLeaks = v; },
                    "A holed tank's spray of fuel, out of the hole and away.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_missiles", "Missiles", true,
                    delegate { return Settings.ArmoryMissiles; }, delegate(bool v) { Settings.ArmoryMissiles = v; },
                    "A missile's flame and its trail of smoke, which hangs where it went (a torpedo's track on the sea is with the splashes).", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_rockets", "Rockets", true,
                    delegate { return Settings.ArmoryRockets; }, delegate(bool v) { Settings.ArmoryRockets = v; },
                    "An unguided rocket's trail of smoke while its motor burns (its little flame is left as it is).", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_guns", "Guns", true,
                    delegate { return Settings.ArmoryGuns; }, delegate(bool v) { Settings.ArmoryGuns = v; },
                    "The smoke out of a gun's muzzle as it fires (its flash is left as it is).", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_hits", "Hits and EMPs", true,
                    delegate { return Settings.ArmoryHits; }, delegate(bool v) { Settings.ArmoryHits = v; },
                    "The puff of smoke where a shot strikes, into the smoke already there, and its sparks: bright streaks thrown off the face it struck, falling and dimming (its flash is left as it is). And sparks spat from the parts of a craft an EMP shut down.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_countermeasures", "Countermeasures", true,
                    delegate { return Settings.ArmoryCountermeasures; }, delegate(bool v) { Settings.ArmoryCountermeasures = v; },
                    "A flare's trail of white smoke, a smoke screen's cloud, and chaff's: a pale puff that thins in a few seconds, glittering in the sun as its fibres tumble. On Natural Ocean's sea, a bubble screen's white water boiling up over it, and a sonar decoy's line of bubbles.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_nukes", "Nuclear explosions", true,
                    delegate { return Settings.ArmoryNukes; }, delegate(bool v) { Settings.ArmoryNukes = v; },
                    "A nuke's flash and the light it throws, its fireball rising into a mushroom cloud that stands for minutes, the dust drawn up under it and the dust its blast lifts off the ground, worked out from the physics of one, in place of BD Armory's own (its sound, its EMP and its damage are its own as ever).", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_splashes", "Splashes and wakes", true,
                    delegate { return Settings.ArmorySplashes; }, delegate(bool v) { Settings.ArmorySplashes = v; },
                    "With Natural Ocean: its bullets', shells' and rockets' splashes into the sea, as big as each one's blow: a spout of spray for a gun's rounds, the whole blow with its crater and sound for a big shell; and a torpedo's track, white water on the sea over it.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("armory_cut", "Hidden particles not worked out", true,
                    delegate { return Settings.ArmoryCut; }, delegate(bool v) { Settings.ArmoryCut = v; },
                    "BD Armory's particles hidden for ours are not worked out either while they are hidden: cheaper. Off: they are only not drawn.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);

                Heading("The game", ref fineNow, toggle, slider, heading, advanced, simple);
                // The file key "blasts_push" differs from the property name Knock, and only the
                // key counts in Write.
                Bank(Toggle("blasts_push", "Blasts push craft", false,
                    delegate { return Settings.Knock; }, delegate(bool v) { Settings.Knock = v; },
                    "A blast pushes craft, and breaks what it knocks harder than it can take (a tank's blast can take the tank beside it). It changes the game, so it is off as installed."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("blasts_raze", "Blasts bring buildings down", true,
                    delegate { return Settings.Raze; }, delegate(bool v) { Settings.Raze = v; },
                    "A blast strong enough where a building of the space centre stands (a nuclear explosion for hundreds of metres or kilometres round, a big rocket going up within some tens of metres) brings it down as its front arrives. Not where the game is set to keep its buildings whole."), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("behind_his_clouds", "Smoke hidden by Brightloom's clouds", true,
                    delegate { return Settings.BehindHis; }, delegate(bool v) { Settings.BehindHis = v; },
                    "Beside Brightloom's volumetric clouds: smoke that lies behind his clouds is dimmed by them. Off: drawn over them whole, as before.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("far_haze", "Far smoke paled by the air", true,
                    delegate { return Settings.Haze; }, delegate(bool v) { Settings.Haze = v; },
                    "Smoke kilometres off is seen through the air between, paler and bluer the further, as the hills behind it are. Off: as dark and sharp as close by.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                // Rounded and then clamped, so 15.6 gives 16 and then 15, and 5.2 gives 5 and then
                // 6.
                Bank(Slider("patches", "Most patches of air at once", 12f, 6f, 15f, 0,
                    delegate { return Settings.Patches; }, delegate(float v) { Settings.Patches = Mathf.Clamp(Mathf.RoundToInt(v), 6, 15); },
                    "Explosions' and engines' trails together: more hold more fires and trails at once in a battle, at some 40 MB of memory each.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                // Rounded and then clamped to 0..12, so 12.7 gives 13 and then 12.
                Bank(Slider("gridsaframe", "Most grids made a frame", 3f, 0f, 12f, 0,
                    delegate { return Settings.GridsAFrame; }, delegate(float v) { Settings.GridsAFrame = Mathf.Clamp(Mathf.RoundToInt(v), 0, 12); },
                    "Over all the smoke: what covers the most of the screen first, the rest the next frame. 0: as many as are due.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Slider("threads", "Worker threads", 0f, 0f, 32f, 0,
                    delegate { return Settings.Threads; }, delegate(float v) { Settings.Threads = Mathf.RoundToInt(v); },
                    "For moving the particles and (without the library) making the grids: 0 picks by itself.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("native", "The mod's own library", true,
                    delegate { return Settings.Native; }, delegate(bool v) { Settings.Native = v; },
                    "Make the grids with the mod's own library where there is one (far less processor time). Off: always the C# (the picture is the same).", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);
                Bank(Toggle("log", "Write each explosion to the log", false,
                    delegate { return Settings.Log; }, delegate(bool v) { Settings.Log = v; },
                    "How each explosion was read (what blew up, why, where), in KSP.log.", fine: true), ref fineNow, toggle, slider, heading, advanced, simple);

                // Puts the window back in the simple part after the last fine control, so nothing
                // added after this point goes into the advanced part.
                AdvancedIf(false, ref fineNow, advanced, simple);
                // Only a Switch property the window has and can write to gets the enabled toggle's
                // control.
                PropertyInfo switcher = window.GetProperty("Switch");
                if (switcher != null && switcher.CanWrite)
                {
                    switcher.SetValue(mod, enabled.Made, null);
                }
                // So the front panel's bar says what is drawn in this flight.
                FieldInfo status = window.GetField("Status");
                if (status != null)
                {
                    // The delegate reads Settings.Enabled each time it is called, so the text
                    // follows later changes without being set again.
                    status.SetValue(mod, new Func<string>(
                        delegate { return Settings.Enabled ? VolumetricArmory.Volumes.Report : "switched off: the game's own explosions"; }));
                }
                // The key that switches BD Armory's own effects off and on in flight,
                // named on the page when one is set and BD Armory is there.
                MethodInfo uses = window.GetMethod("Uses", new Type[] { typeof(KeyCode), typeof(bool), typeof(string) });
                // Named only when a key is set, meaning not KeyCode.None, and Warheads.Installed
                // is true.
                if (uses != null && Settings.ArmoryKey != KeyCode.None && Warheads.Installed)
                {
                    uses.Invoke(mod, new object[] { Settings.ArmoryKey, true, "BD Armory's effects: ours or its own, in flight" });
                }
                // Now that every control exists, they are set to the values in use, which may
                // differ from the installed values they were made with. This runs before Changed
                // is hooked, and syncing covers it in any case.
                FromSettings();
                EventInfo changed = window.GetEvent("Changed");
                if (changed != null)
                {
                    // Hooked only if the window has the event. Without it, changes made on the
                    // page are never read back or written.
                    changed.AddEventHandler(mod, new Action(Changed));
                }
                // Kept across scenes, so the page and settings.cfg stay together.
                GameObject keeper = new GameObject("Volumetric Explosions: its page kept with settings.cfg");
                // DontDestroyOnLoad keeps this object alive through scene loads.
                UnityEngine.Object.DontDestroyOnLoad(keeper);
                keeper.AddComponent<PageKeeper>();
            }
            catch (Exception error)
            {
                // Any throw while the page is being built leaves no page behind: mod becomes null
                // and the list is emptied, so FromSettings, Changed, Took and Write return at
                // once.
                mod = null;
                all.Clear();
                // Invoke wraps a throw from the called method in a TargetInvocationException, so
                // the inner message is logged when there is one.
                Addon.Log("no page in Keystone's window (" + (error.InnerException ?? error).Message + "); the settings are settings.cfg's alone");
            }
        }

        // One slider or toggle put on the page, after switching to the advanced or
        // simple part as it asks.
        private static void Bank(One one, ref bool fineNow, MethodInfo toggle, MethodInfo slider,
            MethodInfo heading, MethodInfo advanced, MethodInfo simple)
        {
            // The part is switched first, so any Advanced or Simple call comes before this
            // control's factory call.
            AdvancedIf(one.Fine, ref fineNow, advanced, simple);
            // Made still holds the argument array from Toggle or Slider here. It is replaced by
            // the control, so Bank must run only once for each One.
            object[] made = (object[])one.Made;
            one.Made = (string)made[0] == "toggle"
                ? toggle.Invoke(mod, new object[] { one.Key, made[1], made[2], made[3] })
                : slider.Invoke(mod, new object[] { one.Key, made[1], made[2], made[3], made[4], "", made[5], made[6] });
            one.Value = one.Made.GetType().GetProperty("Value");
            // A One is listed only after its control has been made, so the loops below never meet
            // an argument array in Made.
            all.Add(one);
        }

        private static void Heading(string text, ref bool fineNow,
            MethodInfo toggle, MethodInfo slider, MethodInfo heading, MethodInfo advanced, MethodInfo simple)
        {
            // Every heading is placed in the simple part, so a heading that follows advanced
            // controls first switches back.
            AdvancedIf(false, ref fineNow, advanced, simple);
            heading.Invoke(mod, new object[] { text });
        }

        private static void AdvancedIf(bool fine, ref bool fineNow, MethodInfo advanced, MethodInfo simple)
        {
            // Nothing is called when the window is already in the part asked for, so a run of fine
            // controls shares one Advanced call. For example, quality (simple) then max_particles
            // (fine) calls Advanced once, and size then calls Simple.
            if (fine == fineNow || advanced == null || simple == null)
            {
                return;
            }
            (fine ? advanced : simple).Invoke(mod, null);
            fineNow = fine;
        }

        // The page's controls set to the values in use; the page's own change
        // event is ignored meanwhile.
        public static void FromSettings()
        {
            // No page: there is nothing to set.
            if (mod == null)
            {
                return;
            }
            // Set before the loop and cleared in finally, so a throw halfway through still leaves
            // Changed working afterwards.
            syncing = true;
            try
            {
                foreach (One one in all)
                {
                    // Convert.ChangeType turns the boxed value into the type of the control's
                    // Value using the invariant culture, for example a float into a double if the
                    // control holds a double. A throw stops the loop and leaves the remaining
                    // controls as they were.
                    one.Value.SetValue(one.Made, Convert.ChangeType(one.Get(), one.Value.PropertyType, Plain), null);
                }
            }
            catch (Exception error)
            {
                Addon.Log("the page could not be set from settings.cfg: " + error.Message);
            }
            finally
            {
                syncing = false;
            }
        }

        private static void Changed()
        {
            // Ignores events raised by FromSettings' own writes, and any event when there is no
            // page.
            if (syncing || mod == null)
            {
                return;
            }
            try
            {
                // Every control is read back, not only the one that changed, so a single event
                // without details is enough.
                foreach (One one in all)
                {
                    // A throw from the cast in Set stops the loop, so later settings in the list
                    // keep their old values.
                    one.Set(one.Value.GetValue(one.Made, null));
                }
            }
            catch (Exception error)
            {
                Addon.Log("a setting on the page could not be taken: " + error.Message);
            }
            // Set even after a failed read. Each change pushes the write one second further out,
            // so changes at 10.0 s and 10.6 s give a single write once 11.6 s has passed.
            writeAt = Time.realtimeSinceStartup + 1f;
        }

        public static void Tick()
        {
            // Does nothing until Changed or Took has set a due time, and writes once that time has
            // passed.
            if (writeAt >= 0f && Time.realtimeSinceStartup >= writeAt)
            {
                Write();
            }
        }
        /// <summary>
        /// Used when Settings has changed outside the page. The page is refreshed from Settings and
        /// a write is scheduled one second ahead, as after a change made on the page.
        /// </summary>
        public static void Took()
        {
            if (mod == null)
            {
                return;
            }
            FromSettings();
            writeAt = Time.realtimeSinceStartup + 1f;
        }
        /// <summary>
        /// Writes now if a write is pending, without waiting for the delay to run out.
        /// </summary>
        public static void Flush()
        {
            if (writeAt >= 0f)
            {
                Write();
            }
        }

        // Into the file, a line at a time: a setting's line in the block is
        // rewritten with its value, keeping its comment; a setting without one is
        // added at the foot of the block. Without a block the file is written anew.
        private static readonly Regex Line = new Regex(@"^(\s*)([A-Za-z_]+)(\s*=\s*)([^/]*?)(\s*)(//.*)?$");
        /// <summary>
        /// Rewrites settings.cfg from the values in use, changing only what each known setting
        /// needs and leaving every other line as it stood.
        /// </summary>
        private static void Write()
        {
            // Cleared first, so a failing write is not tried again on every Tick. It runs again
            // only after the next change or Took.
            writeAt = -1f;
            if (mod == null)
            {
                return;
            }
            // Settings.Folder is joined on directly, so it must already end with a path separator.
            string path = Settings.Folder + "PluginData/settings.cfg";
            try
            {
                // A missing file reads as no lines, and the block is then written new below.
                List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
                // Keys already rewritten. If a key appears on two lines in the block, only the
                // first of them is changed.
                HashSet<string> done = new HashSet<string>();
                // Line indexes of the block's closing brace and of its name line, each -1 until
                // found.
                int end = -1;
                int top = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string text = lines[i].Trim();
                    // A later line that starts with the block name moves top forward, so the last
                    // such line before the first closing brace is the one that counts.
                    if (text.StartsWith("VOLUMETRIC_EXPLOSIONS", StringComparison.Ordinal))
                    {
                        top = i;
                    }
                    // The first line after the block name that trims to "}" ends the scan, and
                    // lines after it are left alone. A "}" before the block name is skipped
                    // because top is still -1.
                    if (top >= 0 && text == "}")
                    {
                        end = i;
                        break;
                    }
                    // The groups are: 1 indent, 2 key (letters and underscores only), 3 the equals
                    // sign with its spaces, 4 the old value (no slash), 5 spaces before a comment,
                    // 6 a "//" comment. For example, "\tsize = 1   // 0.3 to 3" gives key "size",
                    // value "1" and three spaces.
                    Match match = Line.Match(lines[i]);
                    // Lines before the block, and lines that are not "key = value", are skipped,
                    // among them the name line and the opening brace.
                    if (top < 0 || !match.Success)
                    {
                        continue;
                    }
                    // Keys the page does not know keep their lines unchanged.
                    One one = all.Find(delegate(One o) { return o.Key == match.Groups[2].Value; });
                    if (one == null || done.Contains(one.Key))
                    {
                        continue;
                    }
                    string written = one.Written();
                    string was = match.Groups[4].Value;
                    // The comment keeps its column where it can: gap = old value length + old
                    // spaces − new length, and at least one space. Old "1" with three spaces, new
                    // "1.25": 1+3−4 = 0, so one space. Old "30000" with two spaces, new "2000":
                    // 5+2−4 = 3 spaces.
                    string gap = match.Groups[6].Success
                        ? new string(' ', Math.Max(1, was.Length + match.Groups[5].Value.Length - written.Length))
                        : "";
                    // Indent, key and equals spacing are kept exactly. A line with no comment gets
                    // no trailing spaces.
                    lines[i] = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value
                        + written + gap + (match.Groups[6].Success ? match.Groups[6].Value : "");
                    done.Add(one.Key);
                }
                // With no block at all, every line the file had is dropped, and a header comment
                // with an empty block is written in their place.
                if (top < 0)
                {
                    lines.Clear();
                    lines.Add("// Volumetric Explosions settings. Change a value, save, and start a new flight (or change them on its page in Keystone's window).");
                    lines.Add("VOLUMETRIC_EXPLOSIONS");
                    lines.Add("{");
                    // Points at the closing brace added next, at index 3 after the comment, the
                    // name and the opening brace.
                    end = 3;
                    lines.Add("}");
                }
                else if (end < 0)
                {
                    // A block with no closing brace gets one at the end of the file.
                    lines.Add("}");
                    end = lines.Count - 1;
                }
                // Settings with no line in the block are inserted before the closing brace in list
                // order. end++ places each after the one before and keeps end on the brace.
                foreach (One one in all)
                {
                    if (!done.Contains(one.Key))
                    {
                        // New lines get a tab indent and " = ", with no comment.
                        lines.Insert(end++, "\t" + one.Key + " = " + one.Written());
                    }
                }
                // Makes the folder if it is missing; CreateDirectory does nothing when it already
                // exists.
                Directory.CreateDirectory(Settings.Folder + "PluginData");
                // The whole file is replaced in one write, with lines joined by "\n" and one at
                // the end, whatever line endings it had before.
                File.WriteAllText(path, string.Join("\n", lines.ToArray()) + "\n");
            }
            catch (Exception error)
            {
                // On failure the page's values stay in Settings only, and no new write is tried
                // until the next change or Took.
                Addon.Log("settings.cfg could not be written (" + error.Message + "): the page's settings are in use until the next start");
            }
        }
    }
}
