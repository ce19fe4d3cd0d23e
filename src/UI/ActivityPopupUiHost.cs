/*
 * Shows three draggable popups on a top-most overlay canvas: an Abyss party invite, an Abyss ready
 * check and a relic trial target list. Initialize builds the hidden panels and subscribes to the
 * Zalsavio and Relic state events, and Shutdown undoes both, so the event handlers and Tick assume
 * Initialize has run. Invites are deduplicated by id and queued with absolute expiry times, then
 * shown one at a time; a new ready check replaces the current one; a trial is parsed from either a
 * success action message or the trial status text. Tick drives dragging and, at most once per
 * second, refreshes countdowns and closes expired popups, while buttons send ".abyss" commands
 * through CommandService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Models;

namespace Grimoire.UI;

internal sealed class ActivityPopupUiHost : MonoBehaviour
{
    /// <summary>
    /// Each entry pairs an invite with its absolute expiry in unscaled seconds, fixed on receipt,
    /// so time spent waiting in the queue counts against it.
    /// </summary>
    readonly Queue<(AbyssInvitePopupUiState Invite,float Until)> _inviteQueue=new();
    /// <summary>
    /// Ids or keys already shown; a repeat is ignored until Shutdown clears the sets, or until an
    /// unsupported Zalsavio state clears the invite and ready sets.
    /// </summary>
    readonly HashSet<string> _seenInvites=new(StringComparer.Ordinal),_seenReady=new(StringComparer.Ordinal),_seenTrials=new(StringComparer.Ordinal);
    Canvas _canvas;PopupPanel _invitePanel,_readyPanel,_trialPanel;AbyssInvitePopupUiState _invite;AbyssReadyPopupUiState _ready;
    /// <summary>
    /// Party revisions captured on receipt: Zalsavio updates only act on a popup once the revision
    /// has moved past this value, so a Changed event still carrying older state cannot close a
    /// popup that has just arrived.
    /// </summary>
    float _inviteUntil,_readyUntil,_readyRetryAt,_nextCountdown;int _inviteRevisionAtReceive,_readyRevisionAtReceive;
    /// <summary>
    /// An empty _trialKey means no trial is shown; _trialSequenceAtStart is the relic sequence
    /// number when the current trial first appeared.
    /// </summary>
    string _trialKey="",_trialName="",_trialTargets="",_trialDeadline="",_lastTrialStatus="";long _trialSequenceAtStart;
    bool _readyClicked,_readyConfirmed;

    internal void Initialize()
    {
        // OnRelicChanged runs once immediately so a trial already present in the status text is
        // shown without waiting for a change event.
        Build();ZalsavioStateService.InvitePopupReceived+=OnInvite;ZalsavioStateService.ReadyPopupReceived+=OnReady;ZalsavioStateService.Changed+=OnZalsavioChanged;RelicStateService.ActionMessageReceived+=OnRelicAction;RelicStateService.Changed+=OnRelicChanged;OnRelicChanged();
    }
    internal void Shutdown(){ZalsavioStateService.InvitePopupReceived-=OnInvite;ZalsavioStateService.ReadyPopupReceived-=OnReady;ZalsavioStateService.Changed-=OnZalsavioChanged;RelicStateService.ActionMessageReceived-=OnRelicAction;RelicStateService.Changed-=OnRelicChanged;_inviteQueue.Clear();_seenInvites.Clear();_seenReady.Clear();_seenTrials.Clear();if(_canvas)Destroy(_canvas.gameObject);_canvas=null;_invitePanel=_readyPanel=_trialPanel=null;}
    internal void Tick()
    {
        Drag(_invitePanel);Drag(_readyPanel);Drag(_trialPanel);
        if(_invite==null && _ready==null)return;
        // Dragging runs every frame, but the countdown work below runs only when a full second has
        // passed since the last pass.
        float now=Time.unscaledTime;if(now<_nextCountdown)return;_nextCountdown=now+1;
        if(_invite!=null){if(now>=_inviteUntil)CloseInvite();else RenderInvite();}
        // If READY UP was clicked and no confirmation has arrived by _readyRetryAt (three seconds
        // later), the button is re-enabled so the player can send it again.
        if(_ready!=null){if(now>=_readyUntil){CloseReady();return;}if(_readyClicked && !_readyConfirmed && now>=_readyRetryAt)_readyClicked=false;RenderReady();}
    }
    static void Drag(PopupPanel popup) { if (popup != null) WindowDrag.Update(popup.Root, popup.Grip, ref popup.Dragging, ref popup.LastPointer, popup.X, popup.Y); }

    void Build()
    {
        // Sorting order 32767 is the highest Unity accepts, so these popups draw above other
        // canvases.
        var root=new GameObject("Grimoire.ActivityPopups");_canvas=root.AddComponent<Canvas>();root.AddComponent<CanvasScaler>();root.AddComponent<GraphicRaycaster>();_canvas.renderMode=RenderMode.ScreenSpaceOverlay;_canvas.overrideSorting=true;_canvas.sortingOrder=32767;
        // Layout is authored for 1920x1080 and scaled with Expand; DontDestroyOnLoad keeps the
        // popups alive across scene loads.
        var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand;DontDestroyOnLoad(root);
        _invitePanel=CreatePanel("ABYSS PARTY INVITE",420,180,Plugin.InvitePopupX,Plugin.InvitePopupY,AcceptInvite,DeclineInvite,CloseInvite);
        _readyPanel=CreatePanel("ABYSS READY CHECK",440,210,Plugin.ReadyPopupX,Plugin.ReadyPopupY,ReadyUp,CloseReady,CloseReady);
        _trialPanel=CreatePanel("RELIC TRIAL TARGETS",460,260,Plugin.TrialPopupX,Plugin.TrialPopupY,CloseTrial,CloseTrial,CloseTrial);
        // The ready panel's secondary button only dismisses, so it is relabelled; the trial panel
        // closes only through its primary or × button.
        var readyText=_readyPanel.Secondary.GetComponentInChildren<Text>(true);readyText.text="DISMISS"; _trialPanel.Secondary.SetActive(false);
    }
    /// <summary>
    /// The root is centred, then moved to its saved X/Y; children are placed from the top-left
    /// corner. For a 180-high panel the buttons sit at y = -133, and being 32 high their bottom
    /// edge is 15 px above the panel's bottom, while the body gets 180 - 111 = 69 px between the
    /// title row and the buttons.
    /// </summary>
    PopupPanel CreatePanel(string title,float width,float height,ConfigEntry<float> x,ConfigEntry<float> y,Action primary,Action secondary,Action close)
    {
        var popup=new PopupPanel{X=x,Y=y,Root=Box(_canvas.transform,"Popup."+title,Vector2.zero,new Vector2(width,height),new Color(.035f,.018f,.065f,.98f),new Vector2(.5f,.5f))};
        WindowDrag.Restore(popup.Root,x,y);
        Label(popup.Root.transform,title,new Vector2(18,-14),new Vector2(width-95,30),19,new Color(.8f,.55f,1f),TextAnchor.UpperLeft);
        // The close and grip boxes are anchored to the top-right corner, so their negative x
        // offsets count inward from the right edge.
        Button(popup.Root.transform,"×",new Vector2(-17,-14),new Vector2(30,30),close,new Vector2(1,1));
        popup.Grip=Box(popup.Root.transform,"DragGrip",new Vector2(-55,-14),new Vector2(30,30),new Color(.55f,.23f,.8f,.65f),new Vector2(1,1));
        Label(popup.Grip.transform,"⋮",Vector2.zero,new Vector2(30,30),19,Color.white,TextAnchor.MiddleCenter);
        popup.Body=Label(popup.Root.transform,"",new Vector2(18,-58),new Vector2(width-36,height-111),15,Color.white,TextAnchor.UpperLeft);
        popup.Primary=Button(popup.Root.transform,"ACCEPT",new Vector2(18,-height+47),new Vector2(125,32),primary);popup.PrimaryLabel=popup.Primary.GetComponentInChildren<Text>();
        popup.Secondary=Button(popup.Root.transform,"DECLINE",new Vector2(151,-height+47),new Vector2(125,32),secondary);
        // Panels start hidden and are shown only when content arrives.
        popup.Root.SetActive(false);return popup;
    }
    void OnInvite(AbyssInvitePopupUiState invite)
    {
        // Invites with no time, a blank id or a blank leader are dropped before the id is
        // recorded, so only valid invites mark their id as seen.
        if(invite.Seconds<=0||string.IsNullOrWhiteSpace(invite.Id)||string.IsNullOrWhiteSpace(invite.Leader)||!_seenInvites.Add(invite.Id))return;
        // Lifetime is capped at 60 s: Seconds = 90 gives now + 60. A queued invite appears right
        // away only when none is showing.
        _inviteQueue.Enqueue((invite,Time.unscaledTime+Math.Min(60,invite.Seconds)));if(_invite==null)ShowNextInvite();
    }
    void ShowNextInvite()
    {
        // Entries that expired while queued are skipped; the first live one becomes current and
        // the party revision is captured for it.
        _invite=null;while(_inviteQueue.Count>0){var next=_inviteQueue.Dequeue();if(next.Until<=Time.unscaledTime)continue;_invite=next.Invite;_inviteUntil=next.Until;_inviteRevisionAtReceive=ZalsavioStateService.State.AbyssPartyRevision;
                _invitePanel.Root.SetActive(true);_invitePanel.Root.transform.SetAsLastSibling();RenderInvite();return;}
        if(_invitePanel!=null)_invitePanel.Root.SetActive(false);
    }
    /// <summary>
    /// The ceiling keeps the count from reaching 0 early: 4.2 s left shows "5s".
    /// </summary>
    void RenderInvite(){if(_invite==null||_invitePanel==null)return;int sec=Math.Max(0,Mathf.CeilToInt(_inviteUntil-Time.unscaledTime));_invitePanel.Body.text=$"<color=#ffca72>{Escape(_invite.Leader)}</color> invited you to an Abyss party.\n\nExpires in <b>{sec}s</b>.";}
    /// <summary>
    /// Quotes are stripped so the leader name stays a single quoted argument. Accepting drops every
    /// other queued invite, so the CloseInvite that follows finds the queue empty and hides the
    /// panel.
    /// </summary>
    void AcceptInvite(){if(_invite==null)return;CommandService.Send(".abyss partyaccept \""+_invite.Leader.Replace("\"",string.Empty)+"\"");_inviteQueue.Clear();CloseInvite();}
    void DeclineInvite(){if(_invite==null)return;CommandService.Send(".abyss partydecline \""+_invite.Leader.Replace("\"",string.Empty)+"\"");CloseInvite();}
    /// <summary>
    /// Closing advances to the next live queued invite or hides the panel.
    /// </summary>
    void CloseInvite(){_invite=null;ShowNextInvite();}
    void OnReady(AbyssReadyPopupUiState ready)
    {
        if(ready.Seconds<=0||ready.Depth<=0||string.IsNullOrWhiteSpace(ready.Id)||!_seenReady.Add(ready.Id))return;
        // If the server reports the player is already ready, both flags start true and the button
        // shows WAITING... at once.
        _ready=ready;_readyClicked=_readyConfirmed=ready.AlreadyReady;_readyUntil=Time.unscaledTime+Math.Min(60,ready.Seconds);_readyRevisionAtReceive=ZalsavioStateService.State.AbyssPartyRevision;
        _readyPanel.Root.SetActive(true);_readyPanel.Root.transform.SetAsLastSibling();RenderReady();
    }
    void RenderReady()
    {
        if(_ready==null||_readyPanel==null)return;int sec=Math.Max(0,Mathf.CeilToInt(_readyUntil-Time.unscaledTime));
        string members=string.Join(", ",_ready.Members.Select(Escape)),ready=string.Join(", ",_ready.Ready.Select(Escape));
        _readyPanel.Body.text=$"<color=#ffca72>Depth {_ready.Depth}</color> · <b>{sec}s</b> remaining\nParty: {members}\nReady: {(ready.Length==0?"None":ready)}";
        // While a click is pending or confirmed, the primary button is disabled.
        _readyPanel.PrimaryLabel.text=_readyClicked?"WAITING...":"READY UP";_readyPanel.Primary.GetComponent<Button>().interactable=!_readyClicked;
    }
    /// <summary>
    /// The three-second retry window is checked in Tick, which clears _readyClicked if no
    /// confirmation has come.
    /// </summary>
    void ReadyUp(){if(_ready==null||_readyClicked)return;_readyClicked=true;_readyRetryAt=Time.unscaledTime+3;CommandService.Send(".abyss ready");RenderReady();}
    void CloseReady(){_ready=null;if(_readyPanel!=null)_readyPanel.Root.SetActive(false);}
    void OnZalsavioChanged()
    {
        var state=ZalsavioStateService.State;
        // On an unsupported state, all invite and ready data is discarded, including the seen ids;
        // trial state is kept.
        if(!state.Supported){_inviteQueue.Clear();_seenInvites.Clear();_seenReady.Clear();_invite=null;CloseReady();if(_invitePanel!=null)_invitePanel.Root.SetActive(false);return;}
        // Once the revision has advanced, the invite closes if its leader (compared
        // case-insensitively) is no longer among the pending invites.
        if(_invite!=null && state.AbyssPartyRevision>_inviteRevisionAtReceive && !state.AbyssPartyInvites.Any(x=>x.Equals(_invite.Leader,StringComparison.OrdinalIgnoreCase)))CloseInvite();
        if(_ready==null || state.AbyssPartyRevision<=_readyRevisionAtReceive)return;
        // A ready depth of 0 or a different depth means this check has ended or been replaced.
        if(state.AbyssReadyDepth==0 || state.AbyssReadyDepth!=_ready.Depth){CloseReady();return;}
        // Ready names and the confirmed flag come from the server state; the clicked flag follows
        // the confirmation, which also ends any pending retry.
        _ready.Ready=state.AbyssReadyNames.ToArray();_readyConfirmed=state.AbyssAlreadyReady;_readyClicked=_readyConfirmed;RenderReady();
    }

    void OnRelicAction(string message,string severity)
    {
        // Only SUCCESS messages that parse as a trial start are used.
        if(!severity.Equals("SUCCESS",StringComparison.OrdinalIgnoreCase)||!TryTrialAction(message,out var name,out var targets,out var deadline))return;
        ShowTrial(name,targets,deadline);
    }
    void OnRelicChanged()
    {
        // Work is done only when the status text changes.
        string status=RelicStateService.State.TrialStatus;if(status==_lastTrialStatus)return;_lastTrialStatus=status;
        if(TryTrialStatus(status,out var name,out var targets,out var deadline)){ShowTrial(name,targets,deadline);return;}
        // If the status no longer parses as a trial and the relic sequence has moved past the
        // trial's start, the trial panel closes.
        if(_trialKey.Length>0 && RelicStateService.State.Sequence>_trialSequenceAtStart)CloseTrial();
    }
    void ShowTrial(string name,string targets,string deadline)
    {
        // The key is name plus deadline. The same key only refreshes the text; a key that was
        // already shown and closed is never reopened, because it is still in _seenTrials.
        string key=name+"|"+deadline;
        if(_trialKey!=key){if(!_seenTrials.Add(key))return;_trialKey=key;_trialSequenceAtStart=RelicStateService.State.Sequence;_trialPanel.Root.SetActive(true);_trialPanel.Root.transform.SetAsLastSibling();}
        _trialName=name;_trialTargets=targets;_trialDeadline=deadline;RenderTrial();
    }
    void RenderTrial()
    {
        if(_trialPanel==null||_trialKey.Length==0)return;
        string[] lines=_trialTargets.Split(new[]{", "},StringSplitOptions.RemoveEmptyEntries);
        // Targets are split on ", "; a target ending in " [DONE]" (7 characters) loses that suffix
        // and is drawn green with a tick, so "Wolf x3 [DONE]" becomes "✓ Wolf x3".
        string tasks=string.Join("\n",lines.Select(x=>x.EndsWith(" [DONE]",StringComparison.Ordinal)?"<color=#9effb0>✓ "+Escape(x[..^7])+"</color>":"• "+Escape(x)));
        _trialPanel.Body.text=$"<color=#ffca72>{Escape(_trialName)}</color>\n\n{tasks}\n\nExpires {_trialDeadline}";_trialPanel.PrimaryLabel.text="CLOSE";
    }
    void CloseTrial(){_trialKey="";if(_trialPanel!=null)_trialPanel.Root.SetActive(false);}
    static bool TryTrialAction(string message,out string name,out string targets,out string deadline)
    {
        // "Frost Relic Trial started. Defeat A, B before 12:30. Keep going" gives name "Frost
        // Relic", targets "A, B" and deadline "12:30". A marker at index 0 is rejected because the
        // name would be empty.
        name=targets=deadline="";const string start=" Trial started. Defeat ";int marker=message.IndexOf(start,StringComparison.OrdinalIgnoreCase);
        if(marker<=0)return false;int targetStart=marker+start.Length,before=message.IndexOf(" before ",targetStart,StringComparison.OrdinalIgnoreCase);
        // 8 is the length of " before ". Without ". Keep" the deadline ends at the next '.', and
        // with no '.' it runs to the end of the message.
        if(before<=targetStart)return false;int deadlineStart=before+8,dot=message.IndexOf(". Keep",deadlineStart,StringComparison.OrdinalIgnoreCase);
        if(dot<0)dot=message.IndexOf('.',deadlineStart);
        name=message[..marker].Trim();targets=message[targetStart..before].Trim();
        deadline=(dot>deadlineStart?message[deadlineStart..dot]:message[deadlineStart..]).Trim();
        return name.Length>0&&targets.Length>0&&deadline.Length>0;
    }
    static bool TryTrialStatus(string status,out string name,out string targets,out string deadline)
    {
        // "Frost Relic Trial: A, B [DONE]. Expires 12:30." gives name "Frost Relic", targets "A, B
        // [DONE]" and deadline "12:30"; 8 and 10 are the marker lengths, and the last ". Expires"
        // is used.
        name=targets=deadline="";int marker=status.IndexOf(" Trial: ",StringComparison.OrdinalIgnoreCase),expires=status.LastIndexOf(". Expires ",StringComparison.OrdinalIgnoreCase);
        if(marker<=0||expires<=marker)return false;
        name=status[..marker].Trim();targets=status[(marker+8)..expires].Trim();deadline=status[(expires+10)..].Trim().TrimEnd('.');
        return name.Length>0&&targets.Length>0&&deadline.Length>0;
    }
    /// <summary>
    /// Null becomes empty; '&amp;' is replaced first so the ampersands added by the later
    /// replacements are not escaped again.
    /// </summary>
    static string Escape(string value)=>(value??"").Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");
    static GameObject Box(Transform parent,string name,Vector2 pos,Vector2 size,Color color,Vector2 anchor)
    {
        // The anchors and the pivot share one point, so pos is an offset from that point of the
        // parent.
        var o=new GameObject(name);o.transform.SetParent(parent,false);var r=o.AddComponent<RectTransform>();r.anchorMin=r.anchorMax=r.pivot=anchor;r.anchoredPosition=pos;r.sizeDelta=size;o.AddComponent<Image>().color=color;return o;
    }
    static Text Label(Transform parent,string value,Vector2 pos,Vector2 size,int fontSize,Color color,TextAnchor alignment)
    {
        var o=new GameObject("Text");o.transform.SetParent(parent,false);var r=o.AddComponent<RectTransform>();r.pivot=new Vector2(0,1);r.anchorMin=r.anchorMax=new Vector2(0,1);r.anchoredPosition=pos;r.sizeDelta=size;
        // Labels are not raycast targets, so they do not take clicks meant for the button or grip
        // under them.
        var t=o.AddComponent<Text>();t.font=Resources.GetBuiltinResource<Font>("Arial.ttf");t.fontSize=fontSize;t.text=value;t.color=color;t.alignment=alignment;t.supportRichText=true;t.raycastTarget=false;return t;
    }
    static GameObject Button(Transform parent,string text,Vector2 pos,Vector2 size,Action action,Vector2? anchor=null)
    {
        var o=Box(parent,"Button."+text,pos,size,new Color(.46f,.14f,.78f,.96f),anchor??new Vector2(0,1));var b=o.AddComponent<Button>();b.targetGraphic=o.GetComponent<Image>();b.onClick.AddListener(action);
        // The label is stretched to fill the whole button, centring its text.
        var t=Label(o.transform,text,Vector2.zero,size,13,Color.white,TextAnchor.MiddleCenter);t.rectTransform.anchorMin=Vector2.zero;t.rectTransform.anchorMax=Vector2.one;t.rectTransform.pivot=new Vector2(.5f,.5f);t.rectTransform.anchoredPosition=Vector2.zero;t.rectTransform.sizeDelta=Vector2.zero;
        return o;
    }
    sealed class PopupPanel
    {
        /// <summary>
        /// Dragging and LastPointer are fields so WindowDrag.Update can keep drag state between
        /// frames by ref; X and Y are the saved position settings.
        /// </summary>
        public GameObject Root,Grip,Primary,Secondary;public Text Body,PrimaryLabel;public ConfigEntry<float> X,Y;public bool Dragging;public Vector2 LastPointer;
    }
}
