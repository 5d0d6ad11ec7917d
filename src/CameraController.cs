/*
 * Keeps one camera controller alive across scene loads and lets callers set the camera's clear
 * flags or toggle single layers in its culling mask.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraController : MonoBehaviour
{
    public static CameraController instance;
    private Camera _camera;
    public Camera Camera { get { return _camera; } }

    void Awake()
    {
        if (instance == null)
        {
            DontDestroyOnLoad(this);
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(this);
        }

        _camera = gameObject.GetComponent<Camera>();
    }

    public void SetClearFlags(CameraClearFlags value)
    {
        _camera.clearFlags = value;
    }

    public void ShowLayer(bool value, string layerName)
    {
        // The & 31 keeps the shift inside the 32-bit mask; true sets that layer's bit, false
        // clears it, and the other bits stay as they are.
        if (value) _camera.cullingMask |= 1 << (LayerMask.NameToLayer(layerName) & 31);
        else _camera.cullingMask &= ~(1 << (LayerMask.NameToLayer(layerName) & 31));
    }
}
