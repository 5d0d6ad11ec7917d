/*
 * Declares plain value structs for passage effects (text, sound, gesture, animation, tap) and for
 * named integer variables (skill, trait, retinue, damage, relation). They carry data only, with no
 * logic. Each constructor fills every field, and some give defaults for the fields left out.
 */
using UnityEngine;
using UnityEngine.UI;

public struct TextEffect {
	public string type;
	public string text;
	public int	  delay;
	public int	  duration;

	/// <summary>
	/// Without delay or duration the effect gets delay 2 and duration 5. The three-argument form
	/// below keeps duration 5, so new TextEffect(t, s, 0) gives delay 0 and duration 5.
	/// </summary>
	public TextEffect(string type, string text) {
		this.type = type;
		this.text = text;
		this.delay    = 2;
		this.duration = 5;
	}

	public TextEffect(string type, string text, int delay) {
		this.type = type;
		this.text = text;
		this.delay    = delay;
		this.duration = 5;
	}

	public TextEffect(string type, string text, int delay, int duration) {
		this.type = type;
		this.text = text;
		this.delay    = delay;
		this.duration = duration;
	}
}

public struct SoundEffect {
	public string action;
	public string sound;

	public SoundEffect(string action, string sound) {
		this.action = action;
		this.sound = sound;
	}

	/// <summary>
	/// With only a sound given, action becomes "once", so new SoundEffect(s) equals new
	/// SoundEffect("once", s).
	/// </summary>
	public SoundEffect(string sound) {
		this.action = "once";
		this.sound = sound;
	}
}

public struct GestureEffect {
	public string gesture;
	public string variable;
	public string image;

	public GestureEffect(string gesture, string variable, string image) {
		this.gesture = gesture;
		this.variable = variable;
		this.image = image;
	}
}

public struct AnimationEffect {
	public string action;
	public string trigger;

	public AnimationEffect(string action, string trigger) {
		this.action = action;
		this.trigger = trigger;
	}
}

public struct TapEffect {
	public string trigger;

	public TapEffect(string trigger) {
		this.trigger = trigger;
	}
}

public struct SkillVariable {
	public string variable;
	public int value;

	public SkillVariable(string variable, int value) {
		this.variable = variable;
		this.value = value;
	}
}

public struct TraitVariable {
	public string variable;
	public int value;

	public TraitVariable(string variable, int value) {
		this.variable = variable;
		this.value = value;
	}
}

public struct RetinueVariable {
	public string variable;
	public int value;

	public RetinueVariable(string variable, int value) {
		this.variable = variable;
		this.value = value;
	}
}

public struct DamageVariable {
	public string variable;
	public int value;

	public DamageVariable(string variable, int value) {
		this.variable = variable;
		this.value = value;
	}
}

/// <summary>
/// Unlike the other variable structs, this one also carries a flavour string next to the integer
/// change.
/// </summary>
public struct RelationVariable {
	public string variable;
	public int value;
	public string flavour;

	public RelationVariable(string variable, int value, string flavour) {
		this.variable = variable;
		this.value = value;
		this.flavour = flavour;
	}
}
