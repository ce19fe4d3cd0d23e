/*
 * Builds the styled buttons and text inputs of the Zalsavio UI host and declares the state the
 * host keeps. That state covers lists of created controls and labels, selected tab and view names,
 * pending choices, dirty flags and signature strings.
 */
using Grimoire.Models;
using Grimoire.Patches;
using Grimoire.Services;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using ProjectM.Network;
using BepInEx.Unity.IL2CPP.Utils;
using Stunlock.Core;
using Unity.Entities;
using Unity.Collections;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour {
    /// <summary>
    /// Violet is the fill passed to Box for each new button, and StyleButton later overwrites it
    /// when the button has an Image.
    /// </summary>
    private static readonly Color Violet = new(0.33f, .17f, .45f, .96f), Dark = new(.05f, .053f, .061f, .99f), Panel = new(.078f, .081f, .092f, .99f);
    private enum ButtonStyle { Primary, Secondary, Quiet, Danger, Selected }
    /// <summary>
    /// Recolours a button's background and every child Text, inactive ones included, by style.
    /// Secondary falls to the default arm, and a button with no Image is left unchanged.
    /// </summary>
    private static void StyleButton(GameObject go, ButtonStyle style) { var image=go.GetComponent<Image>(); if(image==null)return; image.color=style switch{ButtonStyle.Primary=>new Color(.39f,.22f,.51f,.99f),ButtonStyle.Selected=>new Color(.27f,.21f,.33f,.99f),ButtonStyle.Danger=>new Color(.30f,.13f,.16f,.99f),ButtonStyle.Quiet=>new Color(.10f,.105f,.12f,.98f),_=>new Color(.15f,.156f,.175f,.99f)}; foreach(var text in go.GetComponentsInChildren<Text>(true))text.color=style switch{ButtonStyle.Primary=>new Color(.97f,.91f,1f,1f),ButtonStyle.Danger=>new Color(1f,.77f,.77f,1f),ButtonStyle.Selected=>new Color(.94f,.80f,1f,1f),ButtonStyle.Quiet=>new Color(.69f,.69f,.73f,1f),_=>new Color(.88f,.88f,.90f,1f)}; }
    /// <summary>
    /// Buttons aimed at the window itself go into the content root when one exists, and labels
    /// longer than 18 characters get size 12 text. StyleButton runs after the skin call, so its
    /// colors are the ones left set.
    /// </summary>
    private GameObject Button(Transform p,string label,Vector2 pos,Vector2 size,System.Action action,Vector2? anchor=null){if(_contentRoot!=null&&_window!=null&&p==_window.transform)p=_contentRoot.transform;var go=Box(p,"Button."+label,pos,size,Violet,anchor??new Vector2(0,1));go.AddComponent<Button>().onClick.AddListener(action);var t=Txt(go.transform,label,label.Length>18?12:13,TextAnchor.MiddleCenter);t.text=label;GrimoireSkin.Action(go,GrimoireSkin.Zalsavio);StyleButton(go,ButtonKind(label));return go;}
        /// <summary>
        /// Makes a single-line field with a 200-character limit. The text and placeholder share
        /// 10-unit side insets and 2-unit vertical insets, so typed text sits where the hint was.
        /// </summary>
        private static InputField InputBox(Transform p,string placeholder,Vector2 pos,Vector2 size){var go=Box(p,"AdminInput",pos,size,new Color(.10f,.06f,.15f,.98f),new Vector2(0,1));var t=Txt(go.transform,"",14,TextAnchor.MiddleLeft);t.rectTransform.offsetMin=new Vector2(10,2);t.rectTransform.offsetMax=new Vector2(-10,-2);t.raycastTarget=true;var ph=Txt(go.transform,placeholder,14,TextAnchor.MiddleLeft);ph.color=new Color(.55f,.48f,.62f);
            ph.rectTransform.offsetMin=new Vector2(10,2);ph.rectTransform.offsetMax=new Vector2(-10,-2);var input=go.AddComponent<InputField>();input.targetGraphic=go.GetComponent<Image>();input.textComponent=t;input.placeholder=ph;input.lineType=InputField.LineType.SingleLine;input.characterLimit=200;return input;}
        private readonly List<GameObject> _adminControls=new(),_teleportControls=new(),_subControls=new(),_navigation=new();
        private readonly List<GameObject> _statusCards=new(),_rewardKeyCraftButtons=new(),_rewardKeyUseButtons=new(),_mutationCards=new();
        private readonly List<Text> _statusLabels=new(),_mutationLabels=new(),_mutationGlyphs=new(),_abyssMilestoneLabels=new(),_rewardKeyLabels=new(),_overviewBreachLabels=new();
        private string _tab="Overview",_adminView="Overview",_poolScope="portal",_bossScope="portal",_pendingPoolRemoval="",_pendingLegacyAuraClass="",_subMode="";
        private string _abyssViewBracket="Solo";
        private int _lastProgressDepth=-1,_lastProgressPercent=-1;
        private bool _dirty=true,_radiusDirty=true,_victoryDirty=true,_followSiteFocus=true;
        private readonly List<GameObject> _abyssControls=new();private int _abyssDepth=1;private string _abyssButtonSignature="";
        private string _teleportButtonSignature="";
        private string _leaderboardBracket="Solo";
        private readonly List<GameObject> _leaderboardControls=new();
        private string _leaderboardSignature="";
        private readonly List<GameObject> _rewardControls=new();
        private string _selectedMutationName="",_selectedMutationCategory="",_selectedMutationDescription="",_pendingAuraClass="",_pendingAuraColor="";
        private readonly Dictionary<int,GameObject> _spawnExclusionRings=new();
}
