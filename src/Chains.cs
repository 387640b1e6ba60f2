/*
 * Unity component that exposes the left and right chain mesh renderers and a splash collider, and
 * raises OnChains with a bool each time EnabledChains is set or a network bool message reaches
 * onEvent.
 */
using System;
using TellaDor.Licensing;
using TellaDor.Services;
using TellaDor.Services.Network;
using TellaDor.Services.Network.Messages;
using TellaDor.SimulatorModes;
using UnityEngine;

//Clase para controlar las cadenas
public class Chains : MonoBehaviour, IChains
{
    [SerializeField] private MeshRenderer[] visualLeft;
    [SerializeField] private MeshRenderer[] visualRight;
    [SerializeField] private GameObject splashCollider;
    public event Action<bool> OnChains;
    private bool enabledChains;

    private void onEvent(BaseNetMessage netMsg)
    {
        // The `as` cast yields null for any other message type, so the check below skips those
        // messages.
        SingleBoolNetMessage msg = netMsg as SingleBoolNetMessage;
        if (OnChains.IsNotNull() && msg.IsNotNull())
        {
            OnChains(msg.value);
        }
    }

    public MeshRenderer[] GetVisualLeft => visualLeft;
    public MeshRenderer[] GetVisualRight => visualRight;

    public GameObject GetSplashCollider => splashCollider;

    public bool EnabledChains
    {
        get { return enabledChains; }
        set
        {
            // Listeners are notified on every assignment, even when the value does not change.
            enabledChains = value;
            if (OnChains.IsNotNull())
            {
                OnChains(EnabledChains);
            }
        }
    }
}
