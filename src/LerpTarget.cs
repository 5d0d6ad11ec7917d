/// <summary>
/// What a page sheet eases toward after a drag: nothing, the pointer, the turned side or its rest.
/// </summary>
public enum LerpTarget
{
	None,
	Touch,
	Flip,
	Revert
}
