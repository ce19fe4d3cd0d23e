/*
 * Builds the menu's styled buttons and single-line input fields, and holds the control lists,
 * selected views and change flags the menu keeps between redraws. Button makes a Box, attaches a
 * Unity Button and a label, applies GrimoireSkin.Action, and then calls StyleButton with the style
 * ButtonKind picks from the label. StyleButton runs last, so its colours are the ones left on the
 * button.
 */
using HarmonyLib;
using Grimoire;
using Grimoire.Models;
using Grimoire.Services;
using Grimoire.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace Grimoire.UI;
/// <summary>Zalsavio menu built from Grimoire's existing Unity UI primitives.</summary>
internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    /// <summary>
    /// Returns before touching any text when the object has no Image. Secondary has no arm of its
    /// own and gets the default grey in both switches.
    /// </summary>
    static void StyleButton(GameObject go,ButtonStyle style)
    {
        var image=go.GetComponent<Image>();if(image==null)return;
        image.color=style switch
        {
            ButtonStyle.Primary=>new Color(.39f,.22f,.51f,.99f),
            ButtonStyle.Selected=>new Color(.27f,.21f,.33f,.99f),
            ButtonStyle.Danger=>new Color(.30f,.13f,.16f,.99f),
            ButtonStyle.Quiet=>new Color(.10f,.105f,.12f,.98f),
            _=>new Color(.15f,.156f,.175f,.99f)
        };
        // Passing true includes inactive children, so labels that are hidden now are recoloured
        // too.
        foreach(var text in go.GetComponentsInChildren<Text>(true))text.color=style switch
        {
            ButtonStyle.Primary=>new Color(.97f,.91f,1,1),
            ButtonStyle.Danger=>new Color(1,.77f,.77f,1),
            ButtonStyle.Selected=>new Color(.94f,.80f,1,1),
            ButtonStyle.Quiet=>new Color(.69f,.69f,.73f,1),
            _=>new Color(.88f,.88f,.9f,1)
        };
    }
    GameObject Button(Transform p,string label,Vector2 pos,Vector2 size,Action action,Vector2? anchor=null){
        // When both roots exist, a button asked for on the window itself is placed under the
        // content root instead. The anchor defaults to the top-left corner, (0,1).
        if(_contentRoot!=null&&_window!=null&&p==_window.transform)p=_contentRoot.transform;var go=Box(p,"Button."+label,pos,size,Violet,anchor??new Vector2(0,1));go.AddComponent<Button>().onClick.AddListener(action);
        // A 19-character label gets 12-point text, and one of 18 characters or fewer gets 13.
        var t=Txt(go.transform,label,label.Length>18?12:13,TextAnchor.MiddleCenter);t.text=label;GrimoireSkin.Action(go,GrimoireSkin.Zalsavio);StyleButton(go,ButtonKind(label));return go;}
    static InputField InputBox(Transform p,string placeholder,Vector2 pos,Vector2 size)
    {
        var bg=Box(p,"AdminInput",pos,size,new Color(.1f,.06f,.15f,.98f),new Vector2(0,1));
        // The typed text is inset 10 units left and right and 2 top and bottom, and it stays a
        // raycast target so clicks on it still reach the field.
        var txt=Txt(bg.transform,"",14,TextAnchor.MiddleLeft);txt.rectTransform.offsetMin=new Vector2(10,2);txt.rectTransform.offsetMax=new Vector2(-10,-2);txt.raycastTarget=true;
        var ph=Txt(bg.transform,placeholder,14,TextAnchor.MiddleLeft);ph.color=new Color(.55f,.48f,.62f);ph.rectTransform.offsetMin=new Vector2(10,2);ph.rectTransform.offsetMax=new Vector2(-10,-2);
        // The background Image is the target graphic, and input is limited to one line of at most
        // 200 characters.
        var input=bg.AddComponent<InputField>();input.targetGraphic=bg.GetComponent<Image>();input.textComponent=txt;input.placeholder=ph;input.lineType=InputField.LineType.SingleLine;input.characterLimit=200;return input;
    }
    readonly List<GameObject> _adminControls=new();
    readonly List<GameObject> _teleportControls=new();
    readonly List<GameObject> _subControls=new();
    readonly List<GameObject> _navigation=new();
    readonly List<GameObject> _statusCards=new();
readonly List<GameObject> _rewardKeyCraftButtons=new();
readonly List<GameObject> _rewardKeyUseButtons=new();
    readonly List<GameObject> _mutationCards=new();
    readonly List<Text> _statusLabels=new();
    readonly List<Text> _mutationLabels=new();
    readonly List<Text> _mutationGlyphs=new();
    readonly List<Text> _abyssMilestoneLabels=new();
    readonly List<Text> _rewardKeyLabels=new();
    readonly List<Text> _overviewBreachLabels=new();
    readonly Dictionary<int,GameObject> _spawnExclusionRings=new();
    string _tab="Overview";string _adminView="Overview",_poolScope="portal",_bossScope="portal",_pendingPoolRemoval="",_pendingLegacyAuraClass="";string _subMode="";string _abyssViewBracket="Solo";
    string _leaderboardBracket="Solo";
    string _leaderboardSignature="";
    string _selectedMutationName="",_selectedMutationCategory="",_selectedMutationDescription="";
    string _pendingAuraClass="",_pendingAuraColor="";
    int _lastProgressDepth=-1;
    int _lastProgressPercent=-1;
    bool _dirty=true,_radiusDirty=true,_victoryDirty=true;
    bool _followSiteFocus=true;
    string _teleportButtonSignature="";
    readonly List<GameObject> _abyssControls=new();int _abyssDepth=1;string _abyssButtonSignature="";
    readonly List<GameObject> _leaderboardControls=new();
    readonly List<GameObject> _rewardControls=new();
    enum ButtonStyle{Primary,Secondary,Quiet,Danger,Selected}
    /// <summary>
    /// Violet is only the first colour Button gives its Box, because StyleButton replaces it
    /// whenever the box has an Image.
    /// </summary>
    static readonly Color Violet=new(.33f,.17f,.45f,.96f),Dark=new(.05f,.053f,.061f,.99f),Panel=new(.078f,.081f,.092f,.99f);
}
