// Stands in for the game client's frame and for a player's hand on the UI: the pieces of the host program
// that the plug-in's tests drive too, so they run the plug-in the way the host program does.
using System;
using System.Linq;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public static class HostActions
{
    // One frame: the clock advances, the client systems update in order (so the plug-in's patches run),
    // each chat command the plug-in created is handed to `sent` and removed, as the network layer would,
    // and the frame's one-frame input ends.
    public static void Frame(ComponentSystemBase[] systems, EntityManager em, Action<string> sent)
    {
        Time.Advance(1f / 60f);
        foreach (var system in systems) system.Update();
        var query = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>());
        foreach (var entity in query.ToEntityArray(Allocator.Temp))
        {
            sent(em.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString());
            em.DestroyEntity(entity);
        }
        Input.EndFrame();
    }

    // The active, interactable button whose label is the text, else the first whose label contains it;
    // null when there is none.
    public static Button FindButton(string label)
    {
        var buttons = GameObject.AllObjects.Select(g => g.GetComponent<Button>())
            .Where(b => b != null && b.IsActive() && b.IsInteractable())
            .Select(b => (Button: b, Label: string.Join(" ", b.GetComponentsInChildren<Text>(false).Select(t => t.text)
                .Concat(b.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text))).Trim()))
            .Where(b => b.Label.Contains(label, StringComparison.OrdinalIgnoreCase)).ToArray();
        return buttons.FirstOrDefault(b => b.Label.Equals(label, StringComparison.OrdinalIgnoreCase)).Button ?? buttons.FirstOrDefault().Button;
    }

    // A weapon's model as the game's hybrid model holds it: HybridModels/Weapon01_JNT/<name>, a mesh with the
    // game's lit material "<name>_Mat", in the character's hand.
    public static GameObject WeaponModel(GameObject character, string name)
    {
        var joint = new GameObject("Weapon01_JNT");
        joint.transform.SetParent(new GameObject("HybridModels").transform, false);
        joint.transform.parent.SetParent(character.transform, false);
        var weapon = new GameObject(name);
        weapon.transform.SetParent(joint.transform, false);
        weapon.transform.localPosition = new Vector3(0.4f, 1.1f, 0.2f);
        var mesh = new Mesh { name = name + "_Mesh", vertices = new[] { new Vector3(-0.05f, -0.8f, -0.05f), new Vector3(0.05f, 0.8f, 0.05f) } };
        mesh.RecalculateBounds();
        weapon.AddComponent<MeshFilter>().sharedMesh = mesh;
        weapon.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Shader Graphs/Shader_MasterLit")) { name = name + "_Mat" };
        return weapon;
    }
}
