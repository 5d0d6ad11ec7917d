// Stand-in for the engine's input and screen: a console host. It reads commands, runs frames
// between them and prints what a player would see. Tests drive the same calls.
//   look | click NAME | type NAME TEXT | choose NAME INDEX | slide NAME VALUE | toggle NAME on|off
//   drag NAME X1 Y1 X2 Y2 | key Escape | wait SECONDS | quit
// NAME is an active, visible object's name (or, when no object has that name, a button's label);
// NAME#2 picks the second of several, in the order look lists them.
// A button's line lists the images it shows in braces, e.g. a store entry's {Cover, Lock}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleHost
    {
        /// <summary>Frames run after each command that acts on the scene (one second).</summary>
        public static int framesPerCommand = 60;

        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds * 60));
            for (int i = 0; i < frames && !Engine.quitRequested; i++) Engine.Frame();
        }

        private static void Settle() { Wait(framesPerCommand / 60f); }

        /// <summary>Every active object under a visible canvas group, in scene order.</summary>
        public static List<GameObject> Visible()
        {
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject root in Engine.Roots()) Collect(root, found);
            return found;
        }

        private static void Collect(GameObject go, List<GameObject> found)
        {
            if (!go.activeSelf || go.destroyed) return;
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0) return;
            found.Add(go);
            foreach (Transform child in go.transform.children.ToList()) Collect(child.gameObject, found);
        }

        private static string Label(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>())
            {
                if (c is Text t && !string.IsNullOrEmpty(t.text)) return t.text;
                if (c is TMP_Text tmp && !string.IsNullOrEmpty(tmp.text)) return tmp.text;
            }
            return string.Empty;
        }

        /// <summary>A button its own Animator hides, or one inside a panel whose Animator was last triggered "hide".</summary>
        private static bool Hidden(GameObject go)
        {
            Animator animator = go.GetComponent<Animator>();
            if (animator != null && go.GetComponent<Button>() != null && !animator.GetBool("show")) return true;
            for (Transform t = go.transform; t != null; t = t.parent)
                if (t.GetComponent<Animator>() is Animator panel && panel.lastTrigger == "hide") return true;
            return false;
        }

        /// <summary>What the screen shows: texts, input values, dropdown choices, slider values and buttons.</summary>
        public static string Look()
        {
            StringBuilder screen = new StringBuilder();
            HashSet<GameObject> shown = new HashSet<GameObject>();
            foreach (GameObject go in Visible())
            {
                if (go.transform.parent != null && shown.Contains(go.transform.parent.gameObject)) { shown.Add(go); continue; }
                string line = null;
                if (go.GetComponent<Button>() is Button button)
                {
                    string images = string.Join(", ", go.GetComponentsInChildren<Image>().Where(i => i.gameObject != go).Select(i => i.name));
                    line = "[" + go.name + "] " + Label(go) + (images.Length > 0 ? " {" + images + "}" : "") + (Hidden(go) ? " (hidden)" : !button.interactable ? " (disabled)" : "");
                }
                else if (go.GetComponent<InputField>() is InputField input) line = go.name + " = \"" + input.text + "\"";
                else if (go.GetComponent<Dropdown>() is Dropdown dropdown)
                    line = go.name + " <" + (dropdown.options.Count > 0 ? dropdown.options[dropdown.value].text : "") + ">";
                else if (go.GetComponent<Slider>() is Slider slider) line = go.name + " = " + slider.value.ToString("0.##", CultureInfo.InvariantCulture);
                else if (go.GetComponent<Toggle>() is Toggle toggle) line = go.name + " [" + (toggle.isOn ? "on" : "off") + "]";
                else if (go.GetComponent<Text>() is Text text && !string.IsNullOrEmpty(text.text)) line = go.name + ": " + text.text;
                else if (go.GetComponent<TMP_Text>() is TMP_Text tmp && !string.IsNullOrEmpty(tmp.text)) line = go.name + ": " + tmp.text;
                if (line == null) continue;
                if (go.GetComponent<Selectable>() != null) shown.Add(go);
                screen.AppendLine(line.Replace("\n", "\n    "));
            }
            return screen.ToString();
        }

        private static T Find<T>(string name, out string problem) where T : class
        {
            // pick is 0 unless the name ends in "#N" with N at least 1.
            int hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int pick) && pick > 0) name = name.Substring(0, hash);
            else pick = 0;
            List<GameObject> visible = Visible();
            List<GameObject> named = visible.Where(go => go.name == name && go.GetComponent<T>() != null).ToList();
            if (named.Count == 0) named = visible.Where(go => go.GetComponent<T>() != null && go.GetComponent<Button>() != null && Label(go) == name).ToList();
            problem = named.Count == 0 ? "no active object named " + name
                : named.Count < pick || (pick == 0 && named.Count > 1) ? named.Count + " active objects named " + name : null;
            return problem == null ? named[Math.Max(pick, 1) - 1].GetComponent<T>() : null;
        }

        private static string Act(Action action)
        {
            Engine.Guard(action);
            Settle();
            return "ok";
        }

        public static string Click(string name)
        {
            Button button = Find<Button>(name, out string problem);
            if (button == null) return problem;
            if (!button.IsActive() || !button.interactable || Hidden(button.gameObject)) return name + " cannot be clicked now";
            return Act(() => button.onClick.Invoke());
        }

        /// <summary>Sets the field's text, then ends the edit.</summary>
        public static string Type(string name, string text)
        {
            InputField input = Find<InputField>(name, out string problem);
            if (input == null) return problem;
            if (!input.interactable) return name + " cannot be edited now";
            return Act(() => { input.isFocused = false; input.text = text; input.onEndEdit.Invoke(text); });
        }

        public static string Choose(string name, int index)
        {
            Dropdown dropdown = Find<Dropdown>(name, out string problem);
            if (dropdown == null) return problem;
            if (index < 0 || index >= dropdown.options.Count) return name + " has no option " + index;
            return Act(() => dropdown.value = index);
        }

        public static string Slide(string name, float value)
        {
            Slider slider = Find<Slider>(name, out string problem);
            return slider == null ? problem : Act(() => slider.value = value);
        }

        public static string Toggle(string name, bool on)
        {
            Toggle toggle = Find<Toggle>(name, out string problem);
            return toggle == null ? problem : Act(() => toggle.isOn = on);
        }

        /// <summary>Begins a drag at (x1, y1), moves in steps with a frame after each, and ends it at (x2, y2).</summary>
        public static string Drag(string name, float x1, float y1, float x2, float y2)
        {
            Component handler = Find<IBeginDragHandler>(name, out string problem) as Component;
            if (handler == null) return problem;
            GameObject go = handler.gameObject;
            Func<float, PointerEventData> at = t => new PointerEventData { position = new Vector2(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t) };
            foreach (IBeginDragHandler h in go.GetComponents<IBeginDragHandler>()) Engine.Guard(() => h.OnBeginDrag(at(0)));
            const int steps = 10;
            for (int i = 1; i <= steps; i++)
            {
                foreach (IDragHandler h in go.GetComponents<IDragHandler>()) Engine.Guard(() => h.OnDrag(at(i / (float)steps)));
                Engine.Frame();
            }
            foreach (IEndDragHandler h in go.GetComponents<IEndDragHandler>()) Engine.Guard(() => h.OnEndDrag(at(1)));
            // A released page sheet takes about two seconds to finish turning.
            Wait(3 * framesPerCommand / 60f);
            return "ok";
        }

        public static string Key(string key)
        {
            if (!Enum.TryParse(key, out KeyCode code)) return "no key named " + key;
            Input.PressKey(code);
            Settle();
            return "ok";
        }

        /// <summary>Runs one command line and returns what it printed.</summary>
        public static string Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : string.Empty;
            Func<int, float> number = i => float.Parse(words[i], CultureInfo.InvariantCulture);
            try
            {
                switch (words[0])
                {
                    case "look": return Look();
                    case "click": return Click(rest);
                    case "type": return Type(words[1], rest.Length > words[1].Length ? rest.Substring(words[1].Length + 1) : string.Empty);
                    case "choose": return Choose(words[1], (int)number(2));
                    case "slide": return Slide(words[1], number(2));
                    case "toggle": return Toggle(words[1], words[2] == "on");
                    case "drag": return Drag(words[1], number(2), number(3), number(4), number(5));
                    case "key": return Key(words[1]);
                    case "wait": Wait(number(1)); return "ok";
                    case "quit": Engine.quitRequested = true; return "bye";
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                return "usage: " + words[0] + " needs more or other words";
            }
            return "unknown command " + words[0];
        }

        /// <summary>Lets the scene start, then runs commands from input until it ends, quit, or the game quits.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            Settle();
            string line;
            while (!Engine.quitRequested && (line = input.ReadLine()) != null)
            {
                output.WriteLine(Execute(line).TrimEnd());
                output.Flush();
            }
        }
    }
}
