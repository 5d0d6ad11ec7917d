/*
 * Holds a height and a breakRender flag; the constructor leaves the flag false unless it is given.
 */
using OrbCreationExtensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct ComponentResult
{
    public float height;
    public bool breakRender;

    public ComponentResult(float height, bool breakRender = false)
    {
        this.height = height;
        this.breakRender = breakRender;
    }
}
