/*
 * Attaches weapon aura visuals to other players' characters, driven by the weapon cosmetic
 * loadouts held in ZalsavioStateService state. Tick runs the motion animation on its own 30 Hz
 * cadence, then at most every 2 seconds matches the remote player list against one Binding per
 * Steam ID, reusing, reconciling, rebuilding or dropping it. A Binding tracks the player's
 * presentation transform and one RemoteEffect per weapon renderer; each effect swaps the
 * renderer's shared materials for tinted clones and remembers the originals so Destroy can put
 * them back. Unarmed players get procedural gauntlet boxes on both hands instead. The newest
 * problem is kept in _lastFailure and shown by Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Grimoire.Models;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Grimoire.Services {
    internal static class ZalsavioRemoteWeaponAuraService {
        /// <summary>
        /// Trail material shared by every trail this class creates; built lazily on first use and
        /// reused afterwards.
        /// </summary>
        static Material _material;
        /// <summary>
        /// All are unscaled-time deadlines or samples: scan every 2 s, motion every 1/30 s,
        /// presentation discovery every 10 s, diagnostics every 15 s; zero means due now, which is
        /// what Clear resets them to.
        /// </summary>
        static float _nextScan, _nextMotion, _lastMotion, _nextOwnerDiscovery, _nextDiagnostic;

        /// <summary>
        /// The renderer total sums RendererCount over all bindings, which for Unarmed bindings
        /// counts gauntlet hands rather than weapon renderers.
        /// </summary>
        internal static string Status => $"Remote auras: {Bindings.Count} player(s), {Bindings.Values.Sum(x=>x.RendererCount)} renderer(s), rings=REMOVED; reducedMotion={(Plugin.ReducedMotion.Value?"ON":"OFF")}; last={_lastFailure}";

        /// <summary>
        /// Each call first handles the unthrottled work (support check, alternate form, motion),
        /// then the throttled scan that creates, refreshes or removes bindings.
        /// </summary>
        internal static void Tick() {
            // When the feature is unsupported, every binding is torn down so no swapped materials
            // are left on remote weapons.
            if (!ZalsavioStateService.State.Supported) { Clear(); return; }
            // Runs on every call, not only on scans, so a player who enters an alternate form
            // loses the aura straight away; ToArray copies first because Remove changes the
            // dictionary being enumerated.
            foreach(var x in Bindings.Values.Where(x=>CommandService.IsInAlternateForm(x.Character)).ToArray())Remove(x.SteamId);
            // Motion is updated before the scan throttle so trails and motes keep animating
            // between scans.
            UpdateMotion();
            float now=UnityEngine.Time.unscaledTime;
            if (now < _nextScan)return;
            _nextScan=now+2f;
            // With no bindings and no remote loadout selecting anything, there is nothing to build
            // or remove, so the scan ends before walking the player list.
            if(Bindings.Count==0 && !ZalsavioStateService.State.RemoteWeaponCosmetics.Values.Any(remote=>remote.Selected.Count>0))return;
            var seen=new HashSet<ulong>();
            var remotes=CommandService.RemotePlayers();
            // The audit line is only written when diagnostics are on, and at most every 15
            // seconds.
            if(Plugin.WeaponAuraDiagnostics.Value && now>=_nextDiagnostic){_nextDiagnostic=now+15f;Plugin.LogSource.LogInfo($"[WeaponAura Remote Audit] NearbyPlayers={remotes.Count} ReceivedLoadouts={ZalsavioStateService.State.RemoteWeaponCosmetics.Count} ActiveBindings={Bindings.Count} Scan={CommandService.RemoteScanStatus} LastFailure={_lastFailure}");}
            foreach (var remote in remotes) {
                // Every listed player is marked seen, even one skipped below, so the stale-binding
                // sweep at the end only hits players who left the list.
                seen.Add(remote.SteamId);
                // An alternate form, or an Unarmed player with no character entity, gets no aura
                // and loses any existing one.
                if (CommandService.IsInAlternateForm(remote.Character) || (remote.WeaponClass.Equals("Unarmed",StringComparison.OrdinalIgnoreCase) && remote.Character==Entity.Null)) {
                    Remove(remote.SteamId);continue;
                }
                // No usable appearance for this class (nothing selected, FullSkin mode, or
                // appearance not operational or without VFX) also removes the binding.
                if(!TryAppearance(remote.SteamId,remote.WeaponClass,out var appearance)){Remove(remote.SteamId);continue;}
                string color=RemoteColor(remote.SteamId,remote.WeaponClass);
                // The binding is only reused when character, weapon entity, class, appearance and
                // colour all match; any change falls through to a full Remove and Bind.
                if(Bindings.TryGetValue(remote.SteamId,out var existing)&&existing.Character==remote.Character&&existing.Weapon==remote.Weapon&&existing.WeaponClass.Equals(remote.WeaponClass,StringComparison.OrdinalIgnoreCase)&&existing.AppearanceId.Equals(appearance.Id,StringComparison.OrdinalIgnoreCase)&&existing.ColorId.Equals(color,StringComparison.OrdinalIgnoreCase)){
                    // Squared distance 12.25 is 3.5 units. While the next reconcile is not due,
                    // the owner is active and near the player, and every effect still has its
                    // renderer and root, nothing is done; otherwise it reconciles and sets the
                    // next check 4 s out, or 2 s when no renderer was resolved.
                    if(now<existing.NextReconcile&&existing.PresentationOwner!=null&&existing.PresentationOwner.gameObject.activeInHierarchy && (existing.PresentationOwner.position-remote.PlayerPoint).sqrMagnitude<=12.25f && !existing.Effects.Any(e=>e.Native==null||e.Root==null))continue;
                    Reconcile(existing,appearance,remote.PlayerPoint,remote.WeaponPoint);existing.NextReconcile=now+(existing.RendererCount>0?4f:2f);continue;
                }
                // The old binding is destroyed first so its original materials are restored before
                // new clones are made for the same renderers.
                Remove(remote.SteamId);
                Bind(remote.SteamId,remote.Character,remote.Weapon,remote.WeaponClass,appearance,remote.PlayerPoint,remote.WeaponPoint);
            }
            // Bindings for players missing from this scan are dropped.
            foreach (var steamId in Bindings.Keys.Where(x=>!seen.Contains(x)).ToArray()) Remove(steamId);
        }

        /// <summary>
        /// Succeeds only when the loadout selects an appearance id for this class, the class mode
        /// is not FullSkin, and the appearance exists, is operational and supports VFX.
        /// </summary>
        static bool TryAppearance(ulong steamId,string weaponClass,out VoidWeaponAppearanceUiState appearance){
            appearance=null;
            var state=ZalsavioStateService.State;
            if(!state.RemoteWeaponCosmetics.TryGetValue(steamId,out var loadout)||!TryClassValue(loadout.Selected,weaponClass,out var id))return false;
            if(TryClassValue(loadout.Modes,weaponClass,out var mode)&&mode.Equals("FullSkin",StringComparison.OrdinalIgnoreCase))return false;
            if(!state.WeaponAppearances.TryGetValue(id,out var candidate)||!candidate.Operational||!candidate.SupportsVfx)return false;
            appearance=candidate;return true;
        }
        /// <summary>
        /// Creates the binding, registers it under the Steam ID and runs the first reconcile at
        /// once.
        /// </summary>
        static void Bind(ulong steamId,Entity character,Entity weapon,string weaponClass,VoidWeaponAppearanceUiState appearance,Vector3 playerPoint,Vector3 weaponPoint){
            var binding=new Binding{SteamId=steamId,Character=character,Weapon=weapon,WeaponClass=weaponClass,AppearanceId=appearance.Id,ColorId=RemoteColor(steamId,weaponClass)};
            Bindings[steamId]=binding;
            Reconcile(binding,appearance,playerPoint,weaponPoint);
            // Same retry cadence as in Tick: 4 s once renderers are bound, 2 s while none are.
            binding.NextReconcile=UnityEngine.Time.unscaledTime+(binding.RendererCount>0?4f:2f);
            // A zero count leaves a failure message in place; success resets it to "none".
            if(binding.RendererCount==0){_lastFailure=$"{steamId}/{weaponClass}: renderer unresolved";return;}
            _lastFailure="none";
            Plugin.LogSource.LogInfo($"[WeaponAura] Remote {appearance.Id} color={binding.ColorId} native-material-instance aura bound for {steamId} to {binding.RendererCount} renderer(s).");
        }
        /// <summary>
        /// Falls back to VoidPurple when the player has no loadout or no colour for this class.
        /// </summary>
        static string RemoteColor(ulong steamId,string weaponClass){
            return ZalsavioStateService.State.RemoteWeaponCosmetics.TryGetValue(steamId,out var loadout)&&TryClassValue(loadout.Colors,weaponClass,out var color)?color:"VoidPurple";
        }
        /// <summary>
        /// Brings a binding in line with the current scene: resolves the presentation owner,
        /// removes effects whose renderers are gone, checks live ones, and adds effects for new
        /// matching renderers.
        /// </summary>
        static void Reconcile(Binding binding,VoidWeaponAppearanceUiState appearance,Vector3 playerPoint,Vector3 weaponPoint){
            // After a failed owner search, new searches wait until NextOwnerSearch (4 s later); a
            // binding that already has an owner is searched every time.
            if(binding.PresentationOwner==null&&UnityEngine.Time.unscaledTime<binding.NextOwnerSearch)return;
            var owner=FindPresentationOwner(binding.Character,playerPoint);
            // With no owner, effects tied to the old owner are torn down and the count reset,
            // because Destroy does not reset RendererCount itself.
            if(owner==null){if(binding.PresentationOwner!=null){Destroy(binding);binding.RendererCount=0;}binding.PresentationOwner=null;binding.NextOwnerSearch=UnityEngine.Time.unscaledTime+4f;_lastFailure=$"{binding.SteamId}/{binding.WeaponClass}: player presentation unresolved";return;}
            // A different owner means the old effects sit under another hierarchy, so they are
            // destroyed and rebuilt against the new one.
            if(owner!=binding.PresentationOwner){Destroy(binding);binding.RendererCount=0;binding.PresentationOwner=owner;}
            // Unarmed bindings use gauntlets only; if any gauntlet root was destroyed or went
            // inactive, both roots and their materials are rebuilt together.
            if(binding.WeaponClass.Equals("Unarmed",StringComparison.OrdinalIgnoreCase)){
                if(binding.Roots.Any(root=>root==null||!root.activeInHierarchy)){
                    foreach(var root in binding.Roots)if(root!=null)ZalsavioWeaponAuraService.DestroyOwnedRoot(root);
                    foreach(var material in binding.OwnedMaterials)if(material!=null)UnityEngine.Object.Destroy(material);
                    binding.Roots.Clear();binding.OwnedMaterials.Clear();binding.RendererCount=0;
                }
                if(binding.Roots.Count==0)CreateRemoteGauntlets(binding,owner);
                return;
            }
            // Effects whose renderer was destroyed, or cleared by ValidateMaterials, are removed
            // and the counter is lowered, never below zero.
            foreach(var obsolete in binding.Effects.Where(x=>x.Native==null).ToArray()){
                obsolete.GlowOverlay?.Dispose();
                foreach(var lease in obsolete.MaskLeases)lease.Dispose();obsolete.MaskLeases.Clear();
                ZalsavioAuraMaterialOwnership.Release(obsolete);
                if(obsolete.Root!=null){binding.Roots.Remove(obsolete.Root);UnityEngine.Object.Destroy(obsolete.Root);}
                binding.Effects.Remove(obsolete);binding.RendererCount=Math.Max(0,binding.RendererCount-1);
            }
            // Live effects are checked for material slots replaced by other code.
            foreach(var live in binding.Effects.Where(x=>x.Native!=null))ValidateMaterials(live);
            string weaponClass=binding.WeaponClass;
            // Pistols may bind at most 2 renderers, every other class up to 12.
            var tokens=Tokens(weaponClass);int rendererLimit=weaponClass.Equals("Pistols",StringComparison.OrdinalIgnoreCase)?2:12;
            // Candidates are active, enabled, visible renderers under the owner that are not
            // particle, trail or line renderers and were not created by the aura services; each
            // gets its hierarchy path, its bounds' distance to the weapon point and its bounds
            // centre distance to the player point.
            var candidates=owner.GetComponentsInChildren<Renderer>(true).Where(r=>r!=null&&r.gameObject.activeInHierarchy&&r.enabled&&!r.forceRenderingOff&&!(r is ParticleSystemRenderer)&&!(r is TrailRenderer)&&!(r is LineRenderer)&&!ZalsavioWeaponAuraService.IsOwnedRenderer(r)).Select(r=>(Renderer:r,Path:PathOf(r.transform),Distance:Vector3.Distance(r.bounds.ClosestPoint(weaponPoint),weaponPoint),KinematicDistance:Vector3.Distance(r.bounds.center,playerPoint)))
                .Where(x=>x.KinematicDistance<4.5f&&!ZalsavioVisualService.IsEnemyPresentationRenderer(x.Renderer)&&!x.Path.Contains("Grimoire.Zalsavio",StringComparison.OrdinalIgnoreCase)&&PersistentEquipmentPath(x.Path)&&!TransientEffectPath(x.Path)&&!BodyPath(x.Path)&&
                    (WeaponAuraProfile.IsLegacyKnownGood(weaponClass)?tokens.Any(t=>x.Path.Contains(t,StringComparison.OrdinalIgnoreCase)):!UnsafeClassPart(weaponClass,x.Path))&&(!weaponClass.Equals("FishingPole",StringComparison.OrdinalIgnoreCase)||tokens.Any(t=>x.Path.Contains(t,StringComparison.OrdinalIgnoreCase))))
                .OrderBy(x=>x.Distance).ThenBy(x=>x.KinematicDistance).Take(rendererLimit).ToArray();
            // An empty list is only logged as a failure; existing effects stay.
            if(candidates.Length==0)_lastFailure=$"{binding.SteamId}/{weaponClass}: no matching renderer under {owner.name}";
            var authored=WeaponAuraColorProfile.Get(ZalsavioStateService.State.RemoteWeaponCosmetics.TryGetValue(binding.SteamId,out var remoteLoadout)&&TryClassValue(remoteLoadout.Colors,weaponClass,out var color)?color:"VoidPurple");
            // Intensity is clamped to 0.65–1.5, so an appearance value of 2.0 gives 1.5 and 0.3
            // gives 0.65.
            var primary=authored.Surface;var secondary=authored.Emission;float intensity=Mathf.Clamp(appearance.AuraIntensity,.65f,1.5f);
            // Renderers that already have an effect are skipped; only the first candidate (first
            // two for Pistols) is spatial and can receive a motion trail.
            for(int i=0;i<candidates.Length;i++)if(!binding.Effects.Any(x=>x.Native==candidates[i].Renderer)&&CreateEffects(candidates[i].Renderer,primary,secondary,intensity,binding,i<(weaponClass.Equals("Pistols",StringComparison.OrdinalIgnoreCase)?2:1)))binding.RendererCount++;
        }
        /// <summary>
        /// Tries the hybrid model map for the character entity, then for its HybridEntity,
        /// accepting an active model within 3.5 units of the player; any exception there is
        /// swallowed and the proximity search below is used instead.
        /// </summary>
        static Transform FindPresentationOwner(Entity character,Vector3 playerPoint){
            if(character!=Entity.Null&&CommandService.TryGetLocal(out var localManager,out _)&&localManager.Exists(character)&&CommandService.TryGetWorld(out var world)){
                try{var model=world.GetExistingSystemManaged<ProjectM.Hybrid.HybridModelSystem>();
                    if(model!=null){
                        bool found=model._EntityToGameObject.TryGetValue(character,out var owner);
                        if(!found&&localManager.HasComponent<ProjectM.Hybrid.HybridModelUser>(character))found=model._EntityToGameObject.TryGetValue(localManager.GetComponentData<ProjectM.Hybrid.HybridModelUser>(character).HybridEntity,out owner);
                        if(found&&owner!=null&&owner.activeInHierarchy&&Vector3.SqrMagnitude(owner.transform.position-playerPoint)<12.25f)return owner.transform;
                    }
                 }catch{}
            }
            // The local player's own model is looked up so it is never picked as a remote
            // presentation.
            Transform localPlayer=null;
            if(CommandService.TryGetLocal(out var playerManager,out var local)&&CommandService.TryGetWorld(out var modelWorld)){
                try{var model=modelWorld.GetExistingSystemManaged<ProjectM.Hybrid.HybridModelSystem>();if(model!=null&&model._EntityToGameObject.TryGetValue(local,out var owner)&&owner!=null)localPlayer=owner.transform;}catch{}
            }
            float now=UnityEngine.Time.unscaledTime;
            // The scene-wide search for HYB_Vampire transforms runs at most every 10 seconds;
            // between runs the cached array is used and destroyed entries are skipped by the null
            // check.
            if(now>=_nextOwnerDiscovery){
                _nextOwnerDiscovery=now+10f;
                _presentationCandidates=UnityEngine.Object.FindObjectsOfType<Transform>().Where(t=>t!=null&&t.gameObject.activeInHierarchy&&t.name.Contains("HYB_Vampire",StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            Transform nearest=null;
            // best stays at 12.25 and is never lowered, so this returns the single candidate
            // within 3.5 units and null when two or more are in range; vampires at 1 and 2 units
            // both qualify, so the second one returns null.
            float best=12.25f;
            foreach(var candidate in _presentationCandidates){
                if(candidate==null||candidate==localPlayer||!candidate.gameObject.activeInHierarchy)continue;
                float distance=(candidate.position-playerPoint).sqrMagnitude;
                if(distance>=best)continue;
                if(nearest!=null)return null;
                nearest=candidate;
            }
            return nearest;
        }
        /// <summary>
        /// For each side, finds an elbow transform and then a hand (excluding fingers) below it,
        /// else a wrist; both sides must resolve before anything is built.
        /// </summary>
        static void CreateRemoteGauntlets(Binding binding,Transform owner){
            var anchors=new List<(string Side,Transform Anchor)>();
            foreach(string side in new[]{"Left","Right"}){
                var elbow=owner.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.gameObject.activeInHierarchy&&t.name.Contains(side,StringComparison.OrdinalIgnoreCase)&&t.name.Contains("Elbow",StringComparison.OrdinalIgnoreCase));
                var hand=elbow?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.gameObject.activeInHierarchy&&t.name.Contains(side,StringComparison.OrdinalIgnoreCase)&&t.name.Contains("Hand",StringComparison.OrdinalIgnoreCase)&&!t.name.Contains("Finger",StringComparison.OrdinalIgnoreCase))
                           ??elbow?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.gameObject.activeInHierarchy&&t.name.Contains(side,StringComparison.OrdinalIgnoreCase)&&t.name.Contains("Wrist",StringComparison.OrdinalIgnoreCase));
                if(hand!=null)anchors.Add((side,hand));
            }
            if(anchors.Count!=2){_lastFailure=$"{binding.SteamId}/Unarmed: resolved {anchors.Count}/2 wrist or hand anchors";return;}
            // Falls back to the Standard shader when the lit shader graph is missing; both shaders
            // are required.
            var shader=Shader.Find("Shader Graphs/Shader_MasterLit")??Shader.Find("Standard");
            var glowShader=ZalsavioMaskAlphaService.LoadGlowShader();
            if(shader==null||glowShader==null){_lastFailure=$"{binding.SteamId}/Unarmed: gauntlet shaders unavailable";return;}
            var authored=WeaponAuraColorProfile.Get(binding.ColorId);
            // Core and glow materials are shared by both hands and added to OwnedMaterials so
            // Destroy frees them.
            var core=new Material(shader){name="Grimoire.Zalsavio.RemoteGauntletCore"};
            var glow=new Material(glowShader){name="Grimoire.Zalsavio.RemoteGauntletGlow",renderQueue=3010};
            // The surface is near-black moved 28% toward the authored surface colour, keeping the
            // gauntlet dark.
            var surface=Color.Lerp(new Color(.018f,.014f,.028f,1f),authored.Surface,.28f);
            // Each colour property is set only if the shader has it, so either shader can be used.
            foreach(string property in new[]{"_BaseColor","_Color"})if(core.HasProperty(property))core.SetColor(property,surface);
            if(core.HasProperty("_EmissiveColor"))core.SetColor("_EmissiveColor",authored.Emission*authored.EmissionIntensity);
            if(glow.HasProperty("_GlowColor"))glow.SetColor("_GlowColor",authored.Outline);
            if(glow.HasProperty("_GlowIntensity"))glow.SetFloat("_GlowIntensity",authored.OutlineIntensity);
            if(glow.HasProperty("_Expansion"))glow.SetFloat("_Expansion",.006f);
            if(glow.HasProperty("_GlowOpacity"))glow.SetFloat("_GlowOpacity",1f);
            if(glow.HasProperty("_DstBlend"))glow.SetFloat("_DstBlend",1f);
            if(glow.HasProperty("_ZTest"))glow.SetFloat("_ZTest",4f);
            if(glow.HasProperty("_Cull"))glow.SetFloat("_Cull",1f);
            binding.OwnedMaterials.Add(core);binding.OwnedMaterials.Add(glow);
            foreach(var anchor in anchors){
                // One root per side, named with the Steam ID and side, parented with local
                // coordinates so it follows the hand bone.
                var root=new GameObject($"Grimoire.Zalsavio.RemoteGauntlet.{binding.SteamId}.{anchor.Side}");
                root.transform.SetParent(anchor.Anchor,false);
                binding.Roots.Add(root);
                CreateRemoteGauntletPiece(root.transform,anchor.Side+".Core",core,new Vector3(.02f,.04f,0f),new Vector3(.2f,.13f,.075f));
                // The glow piece is slightly larger than the core on every axis so it wraps it as
                // a shell.
                CreateRemoteGauntletPiece(root.transform,anchor.Side+".Glow",glow,new Vector3(.02f,.04f,0f),new Vector3(.205f,.135f,.08f));
                // For gauntlets RendererCount counts hands, one per side.
                binding.RendererCount++;
            }
            if(binding.RendererCount<2){_lastFailure=$"{binding.SteamId}/Unarmed: resolved {binding.RendererCount}/2 hands";return;}
            Plugin.LogSource.LogInfo($"[WeaponAura] Remote Gauntlets player={binding.SteamId} color={binding.ColorId} hands={binding.RendererCount}/2");
        }
        /// <summary>
        /// Builds one box piece with the shared gauntlet mesh and no shadows, registered as owned
        /// so the renderer search in Reconcile ignores it.
        /// </summary>
        static void CreateRemoteGauntletPiece(Transform parent,string name,Material material,Vector3 offset,Vector3 size){
            var piece=new GameObject("Grimoire.Zalsavio.RemoteGauntlet."+name);piece.transform.SetParent(parent,false);piece.transform.localPosition=offset;piece.transform.localScale=size;
            piece.AddComponent<MeshFilter>().sharedMesh=ZalsavioWeaponAuraService.SharedGauntletMesh;
            var renderer=piece.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            ZalsavioWeaponAuraService.RegisterOwnedRenderer(renderer);
        }

        /// <summary>
        /// Creates the aura for one renderer and returns whether the caller should increment
        /// RendererCount; false means the renderer was skipped before anything changed.
        /// </summary>
        static bool CreateEffects(Renderer renderer,Color primary,Color secondary,float intensity,Binding binding,bool spatial){
            // Compared by instance id, so a renderer already bound to a live effect is not bound
            // twice.
            if(binding.Effects.Any(x=>x.Native!=null&&x.Native.GetInstanceID()==renderer.GetInstanceID()))return false;
            // The renderer's current property block is captured into Original and written back
            // unchanged.
            var original=new MaterialPropertyBlock();renderer.GetPropertyBlock(original);renderer.SetPropertyBlock(original);
            Material[] originalMaterials=renderer.sharedMaterials;
            if(originalMaterials.Length==0||originalMaterials.All(m=>m==null))return false;
            // Materials must pass the ownership service's Trustworthy check for this renderer id,
            // otherwise nothing is touched.
            if(!ZalsavioAuraMaterialOwnership.Trustworthy(originalMaterials,renderer.GetInstanceID()))return false;
            // A copy of the original shared materials is kept so they can be restored slot by slot
            // later.
            var effect=new RemoteEffect{Native=renderer,Original=original,OriginalSharedMaterials=originalMaterials.ToArray(),Primary=primary,Secondary=secondary,Intensity=intensity};
            // The effect is listed before any material work, so a failure still leaves it on the
            // binding where Destroy can clean it up.
            binding.Effects.Add(effect);
            try{
                // AuraMaterials matches the original slot count; null original slots stay null.
                effect.AuraMaterials=new Material[originalMaterials.Length];CloneAuraMaterials(effect,renderer,originalMaterials,effect.MaskLeases);
                renderer.sharedMaterials=effect.AuraMaterials;
                // Creating is cleared only once materials are swapped and the root exists, letting
                // ValidateMaterials and RefreshSurfaceTuning act on it.
                var root=new GameObject("Grimoire.Zalsavio.RemoteWeaponAura");root.transform.SetParent(renderer.transform,false);binding.Roots.Add(root);effect.Root=root;effect.Creating=false;effect.GlowOverlay=ZalsavioGlowOverlay.Create(renderer,binding.WeaponClass,renderer.GetInstanceID());
                var authored=WeaponAuraColorProfile.Get(binding.ColorId);effect.GlowOverlay?.SetProductionColor(authored.Outline,authored.OutlineIntensity);
                CacheEffectComponents(effect);
                // Surface-only mode, missing geometry or a non-spatial renderer end here with the
                // material aura and glow but no trail.
                if(ZalsavioAuraSurfaceTuning.SurfaceOnly||!TryGeometry(renderer,binding.WeaponClass,out var mesh,out var bounds,out var meshTransform)||!spatial){return true;}
                var shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color");
                if(shader==null){return true;}
                _material??=new Material(shader){name="Grimoire.Zalsavio.RemoteAura.Instance"};

                // Picks the longest bounds axis; for size (0.1, 1.2, 0.2) the axis is y, length
                // max(0.12, 0.6) = 0.6, expansion clamp(min(0.2, 1.2) × 0.18 = 0.036, 0.025, 0.13)
                // = 0.036.
                var size=bounds.size;int axis=size.x>=size.y&&size.x>=size.z?0:size.y>=size.z?1:2;
                float length=Mathf.Max(.12f,(axis==0?size.x:axis==1?size.y:size.z)*.5f),expansion=Mathf.Clamp(Mathf.Min(Mathf.Max(size.x,size.z),size.y)*.18f,.025f,.13f);
                var direction=axis==0?Vector3.right:axis==1?Vector3.up:Vector3.forward;

                // The root moves to the mesh transform so the local bounds centre and axis apply
                // in its space.
                root.transform.SetParent(meshTransform,false);
                var lowerClass=binding.WeaponClass.ToLowerInvariant();
                // Longbow, Crossbow, Pistols and Whip get no motion trail.
                if(lowerClass=="longbow" || lowerClass=="crossbow" || lowerClass=="pistols" || lowerClass=="whip"){return true;}
                var trail=new GameObject("MotionTrail");trail.transform.SetParent(root.transform,false);
                // The trail sits 82% of the half-length from the bounds centre along the long
                // axis, 0.492 units in the example above.
                trail.transform.localPosition=bounds.center+direction*length*.82f;
                // The trail starts with emitting off; UpdateMotion turns it on during detected
                // swings.
                var renderedTrail=trail.AddComponent<TrailRenderer>();renderedTrail.material=_material;renderedTrail.time=.22f;renderedTrail.startWidth=expansion*1.7f*intensity;renderedTrail.endWidth=0f;renderedTrail.minVertexDistance=.035f;renderedTrail.startColor=new Color(primary.r,primary.g,primary.b,.72f);renderedTrail.endColor=new Color(secondary.r,secondary.g,secondary.b,0f);ZalsavioWeaponAuraService.RegisterOwnedRenderer(renderedTrail);renderedTrail.emitting=false;effect.Trail=renderedTrail;CacheEffectComponents(effect);
                return true;
            }catch(Exception exception){
                // On an exception the glow is disposed, owned slots are restored, clones released
                // and leases freed; Failed keeps the effect out of validation and tuning.
                effect.GlowOverlay?.Dispose();ZalsavioAuraMaterialOwnership.RestoreOwnedSlots(renderer,effect.OriginalSharedMaterials,effect.AuraMaterials);ZalsavioAuraMaterialOwnership.Release(effect);foreach(var lease in effect.MaskLeases)lease.Dispose();effect.MaskLeases.Clear();effect.Creating=false;effect.Failed=true;
                Plugin.LogSource.LogWarning($"[WeaponAura] Remote binding failed safely rendererId={renderer.GetInstanceID()}: {exception.Message}");
                return true;
            }
        }

        /// <summary>
        /// Lights and line renderers under the root are cached for UpdateMotion; it is called again
        /// after the trail is added.
        /// </summary>
        static void CacheEffectComponents(RemoteEffect effect){effect.Lights=effect.Root.GetComponentsInChildren<Light>(true);effect.Lines=effect.Root.GetComponentsInChildren<LineRenderer>(true);}
        /// <summary>
        /// Uses a skinned mesh's local bounds when there is one, else the renderer's own
        /// MeshFilter, else searches the whole hierarchy root for a nearby filter whose path has a
        /// class token.
        /// </summary>
        static bool TryGeometry(Renderer renderer,string weaponClass,out Mesh mesh,out Bounds bounds,out Transform meshTransform){
            if(renderer is SkinnedMeshRenderer skinned&&skinned.sharedMesh!=null){
                mesh=skinned.sharedMesh;bounds=skinned.localBounds;meshTransform=skinned.transform;return Finite(bounds);
            }
            var filter=renderer.GetComponent<MeshFilter>();
            if(filter==null){
                var tokens=Tokens(weaponClass);
                // Only token-named filters within 2 units count; the lowest score wins and overlap
                // with the renderer bounds subtracts 25, so an overlapping filter 1.5 units away
                // beats a non-overlapping one 0.2 away.
                filter=renderer.transform.root.GetComponentsInChildren<MeshFilter>(true).Where(x=>x!=null&&x.sharedMesh!=null&&Finite(x.sharedMesh.bounds)).Select(x=>{
                    var worldBounds=TransformBounds(x.transform,x.sharedMesh.bounds);
                    string path=PathOf(x.transform);float distance=Vector3.Distance(worldBounds.center,renderer.bounds.center);bool named=tokens.Any(t=>path.Contains(t,StringComparison.OrdinalIgnoreCase));
                    bool overlaps=worldBounds.Intersects(renderer.bounds);
                    return (x,named,overlaps,distance,distance-(named?100f:0f)-(overlaps?25f:0f));
                }).Where(x=>x.named&&x.distance<2f).OrderBy(x=>x.Item5).Select(x=>x.x).FirstOrDefault();
            }
            if(filter!=null&&filter.sharedMesh!=null){mesh=filter.sharedMesh;bounds=filter.sharedMesh.bounds;meshTransform=filter.transform;return Finite(bounds);}
            mesh=null;bounds=default;meshTransform=null;return false;
        }
        /// <summary>
        /// Rejects degenerate or huge bounds: the size vector length must lie between 0.01 and 100,
        /// and the centre must be finite.
        /// </summary>
        static bool Finite(Bounds b)=>b.size.sqrMagnitude>.0001f && b.size.sqrMagnitude<10000f && float.IsFinite(b.center.x)&&float.IsFinite(b.center.y)&&float.IsFinite(b.center.z);
        /// <summary>
        /// Transforms all eight local corners to world space and encloses them, giving an
        /// axis-aligned world box around a possibly rotated local box.
        /// </summary>
        static Bounds TransformBounds(Transform transform,Bounds local){
            var c=local.center;var e=local.extents;
            Vector3[] corners={c+new Vector3(-e.x,-e.y,-e.z),c+new Vector3(e.x,-e.y,-e.z),c+new Vector3(-e.x,e.y,-e.z),c+new Vector3(e.x,e.y,-e.z),
                c+new Vector3(-e.x,-e.y,e.z),c+new Vector3(e.x,-e.y,e.z),c+new Vector3(-e.x,e.y,e.z),c+new Vector3(e.x,e.y,e.z)};
            var first=transform.TransformPoint(corners[0]);var result=new Bounds(first,Vector3.zero);
            for(int i=1;i<corners.Length;i++)result.Encapsulate(transform.TransformPoint(corners[i]));
            return result;
        }

        /// <summary>
        /// For each non-null slot creates an owned clone, moves its first colour property 34%
        /// toward Primary keeping the original alpha, and sets its first emission property to
        /// Secondary × 2 with alpha 1.
        /// </summary>
        static void CloneAuraMaterials(RemoteEffect effect,Renderer renderer,Material[] originals,List<ZalsavioMaskAlphaService.Lease> leases){
            for(int i=0;i<originals.Length;i++){
                var source=originals[i];if(source==null)continue;
                var aura=ZalsavioAuraMaterialOwnership.Create(effect,renderer.GetInstanceID(),i,source);effect.AuraMaterials[i]=aura;
                // The break means only the first property the shader has is changed.
                foreach(string property in new[]{"_BaseColor","_Color","_TintColor"})if(aura.HasProperty(property)){var original=aura.GetColor(property);var tint=Color.Lerp(original,effect.Primary,.34f);tint.a=original.a;aura.SetColor(property,tint);break;}
                foreach(string property in new[]{"_EmissiveColor","_EmissionColor"})if(aura.HasProperty(property)){var emissive=effect.Secondary*2f;emissive.a=1f;aura.SetColor(property,emissive);break;}
                // For materials the mask alpha service matches, the mask map is swapped for an
                // alpha-only leased texture and surface tuning applied; the tint is then rewritten
                // darker (18% from near-black toward Primary) and emission set again after tuning.
                if(ZalsavioMaskAlphaService.Matches(source)){
                    var lease=ZalsavioMaskAlphaService.Acquire(source.GetTexture("_MaskMap"),1f,ZalsavioMaskAlphaService.Profile.A_ONLY);
                    if(lease!=null){
                        leases.Add(lease);
                        aura.SetTexture("_MaskMap",lease.Texture);
                        ZalsavioAuraSurfaceTuning.Apply(aura);
                        foreach(string property in new[]{"_BaseColor","_Color","_TintColor"})if(aura.HasProperty(property)){var original=aura.GetColor(property);var tint=Color.Lerp(new Color(.018f,.014f,.028f,1f),effect.Primary,.18f);tint.a=original.a;aura.SetColor(property,tint);break;}
                        foreach(string property in new[]{"_EmissiveColor","_EmissionColor"})if(aura.HasProperty(property)){var emissive=effect.Secondary*2f;emissive.a=1f;aura.SetColor(property,emissive);break;}
                    }
                }
            }
        }
        /// <summary>
        /// Re-applies surface tuning to every leased clone of finished, non-failed effects, so
        /// tuning changes reach existing remote auras.
        /// </summary>
        internal static void RefreshSurfaceTuning(){
            foreach(var binding in Bindings.Values)
                foreach(var effect in binding.Effects.Where(e=>!e.Creating&&!e.Failed&&e.MaskLeases.Count>0))
                    foreach(var material in effect.AuraMaterials)
                        if(material!=null&&ZalsavioMaskAlphaService.Matches(material))ZalsavioAuraSurfaceTuning.Apply(material);
        }
        /// <summary>
        /// Three outcomes: all slots still ours, so nothing to do; each slot ours or the original,
        /// so ours are written back; anything else counts as an outside replacement.
        /// </summary>
        static void ValidateMaterials(RemoteEffect effect){
            if(effect.Creating||effect.Failed)return;
            Material[] current=effect.Native.sharedMaterials;
            if(current.Length==effect.AuraMaterials.Length&&current.Select((m,i)=>ZalsavioAuraMaterialOwnership.Same(m,effect.AuraMaterials[i])).All(x=>x))return;
            if(current.Length==effect.AuraMaterials.Length&&current.Select((m,i)=>ZalsavioAuraMaterialOwnership.Same(m,effect.AuraMaterials[i])||ZalsavioAuraMaterialOwnership.Same(m,effect.OriginalSharedMaterials[i])).All(x=>x)){
                effect.Native.sharedMaterials=effect.AuraMaterials;return;
            }
            // The merged array keeps the outside materials and puts originals back where our
            // clones still sit, and is only acted on if it passes Trustworthy.
            var merged=current.ToArray();
            for(int i=0;i<merged.Length&&i<effect.AuraMaterials.Length;i++)if(ZalsavioAuraMaterialOwnership.Same(merged[i],effect.AuraMaterials[i]))merged[i]=effect.OriginalSharedMaterials[i];
            if(!ZalsavioAuraMaterialOwnership.Trustworthy(merged,effect.Native.GetInstanceID()))return;
            Plugin.LogSource.LogWarning($"[WeaponAura] EXTERNAL_MATERIAL_REPLACEMENT remote rendererId={effect.Native.GetInstanceID()}; reconciling affected renderer only.");
            ZalsavioAuraMaterialOwnership.RestoreOwnedSlots(effect.Native,effect.OriginalSharedMaterials,effect.AuraMaterials);
            effect.GlowOverlay?.Dispose();effect.GlowOverlay=null;ZalsavioAuraMaterialOwnership.Release(effect);
            // Clearing Native makes this effect obsolete; the candidate loop in the same Reconcile
            // can then bind the renderer again, and the next Reconcile removes the old effect.
            foreach(var lease in effect.MaskLeases)lease.Dispose();effect.MaskLeases.Clear();effect.Native=null;
        }

        /// <summary>
        /// Animates trails, lights and line renderers at most 30 times per second; delta is clamped
        /// to 0.001–0.1 s, and the first sample after idle uses the frame delta.
        /// </summary>
        static void UpdateMotion() {
            // With no bindings the last sample is cleared so the next one does not use a stale
            // gap.
            if (Bindings.Count == 0) { _lastMotion=0f; return; }
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextMotion) return;
            float delta = _lastMotion>0f ? UnityEngine.Mathf.Clamp(now-_lastMotion,.001f,.1f) : UnityEngine.Mathf.Max(UnityEngine.Time.unscaledDeltaTime,.001f);
            _lastMotion=now;
            _nextMotion = now + 1f / 30f;
            var camera = UnityEngine.Camera.main;
            foreach (var binding in Bindings.Values) {
                var characterDelta=Vector3.zero;
                // The character's own movement since the last sample is recorded so walking is not
                // read as a weapon swing.
                if(CommandService.TryGetEntityPosition(binding.Character,out var characterPosition)){if(binding.HasPreviousCharacterPosition)characterDelta=characterPosition-binding.PreviousCharacterPosition;binding.PreviousCharacterPosition=characterPosition;binding.HasPreviousCharacterPosition=true;}
            foreach (var effect in binding.Effects) {
                if (effect.Root == null || effect.Native == null || effect.Trail == null || !effect.Native.gameObject.activeInHierarchy) continue;
                var point = effect.Trail.transform.position;
                // Speed relative to the character: a trail point that moved 0.15 units more than
                // the character over 1/30 s gives 4.5 units per second; the first sample gives 0.
                float raw=effect.HasPrevious ? (point-effect.Previous-characterDelta).magnitude/delta : 0f;
                effect.Previous=point;effect.HasPrevious=true;
                // Exponential smoothing; at delta 1/30 s the response is 1 − e^(−0.267) ≈ 0.23.
                float responseAmount=1f-UnityEngine.Mathf.Exp(-delta*8f);effect.SmoothedSpeed=UnityEngine.Mathf.Lerp(effect.SmoothedSpeed,raw,responseAmount);
                // A fast raw sample (above 3) with smoothed speed above 1.35 starts or extends a
                // 0.24 s attack hold.
                if(raw>3f&&effect.SmoothedSpeed>1.35f)effect.AttackHoldUntil=now+.24f;
                // During the hold, target energy maps smoothed speed 1.25–4.5 onto 0–1, then
                // clamps to 0.58–1; energy rises at 4.8 per second and falls at 1.65.
                float targetEnergy=now<effect.AttackHoldUntil?UnityEngine.Mathf.Clamp(UnityEngine.Mathf.InverseLerp(1.25f,4.5f,effect.SmoothedSpeed),.58f,1f):0f;float attackLift=targetEnergy>effect.AttackEnergy?4.8f:1.65f;effect.AttackEnergy=UnityEngine.Mathf.MoveTowards(effect.AttackEnergy,targetEnergy,delta*attackLift);float attackEnergy=effect.AttackEnergy;
                // The trail only emits during an attack hold while raw speed stays above 1.45.
                effect.Trail.emitting=now<effect.AttackHoldUntil&&raw>1.45f;
                float distance=camera==null?0f:UnityEngine.Vector3.Distance(camera.transform.position,effect.Native.bounds.center);
                // Distance bands with hysteresis: NEAR goes MID beyond 20, MID goes NEAR under 16
                // or FAR beyond 32, FAR goes MID under 28.
                effect.Lod=effect.Lod switch{"NEAR"=>distance>20f?"MID":"NEAR","MID"=>distance<16f?"NEAR":distance>32f?"FAR":"MID",_=>distance<28f?"MID":"FAR"};
                foreach(Light light in effect.Lights){if(light!=null)light.intensity=.28f*effect.Intensity;}
                int lineIndex=0;
                foreach(LineRenderer line in effect.Lines){
                    if(line==null){lineIndex++;continue;}
                    if(line==effect.Trail)continue;
                    bool ring=line.gameObject.name.StartsWith("VoidOrbitRing",StringComparison.Ordinal);
                    bool mote=line.gameObject.name.StartsWith("VoidMote",StringComparison.Ordinal);
                    // FAR hides all motes and odd-index rings; MID hides odd-index motes;
                    // lineIndex advances for hidden and null lines too, keeping the indexing
                    // stable.
                    if((effect.Lod=="FAR"&&(mote||(ring&&lineIndex%2!=0)))||(effect.Lod=="MID"&&mote&&lineIndex%2!=0)){line.enabled=false;lineIndex++;continue;}
                    line.enabled=true;
                    if(ring){line.transform.localScale=UnityEngine.Vector3.one;line.widthMultiplier=1f;}
                    else if(mote){
                        // Each mote cycles with a phase offset per index; at 0.36 speed, time 10
                        // and index 2, progress is 0.902, above the 0.42 window at zero energy, so
                        // it is hidden.
                        float speed=Plugin.ReducedMotion.Value?.16f:.36f;float progress=UnityEngine.Mathf.Repeat(now*speed+lineIndex*.151f,1f);float maximum=.42f+attackEnergy*.22f;
                        if(progress>maximum){line.enabled=false;lineIndex++;continue;}
                        // Inside the window the mote rises up to 0.045 units, shortens and fades
                        // toward transparent.
                        float normalized=progress/maximum;line.SetPosition(0,UnityEngine.Vector3.up*normalized*.045f);line.SetPosition(1,UnityEngine.Vector3.up*(normalized*.045f+.02f*(1f-normalized)));
                        var color=line.startColor;line.startColor=new Color(color.r,color.g,color.b,(1f-normalized)*.62f);line.endColor=new Color(color.r,color.g,color.b,0f);
                    }
                    lineIndex++;
                }
            }
            }
        }

        /// <summary>
        /// Lower-case path fragments that identify each class's mesh; unknown classes use the class
        /// string itself.
        /// </summary>
        static string[] Tokens(string c)=>c.ToLowerInvariant() switch {
            "greatsword"=>new[]{"greatsword","great_sword","swordlarge","2h_sword"},
            "reaper"=>new[]{"reaper","scythe"},
            "pistols"=>new[]{"pistol","gun"},
            "longbow"=>new[]{"longbow","long_bow","warbow"},
            "spear"=>new[]{"spear","polearm"},
            "axes"=>new[]{"axe","axes"},
            "sword"=>new[]{"sword","1h_sword"},
            "mace"=>new[]{"mace","hammer"},
            "crossbow"=>new[]{"crossbow","cross_bow","xbow"},
            "slashers"=>new[]{"slasher","slashers"},
            "daggers"=>new[]{"dagger","daggers"},
            "claws"=>new[]{"claw","claws"},
            "whip"=>new[]{"whip"},
            "twinblade"=>new[]{"twinblade","twin_blade"},
            "fishingpole"=>new[]{"fishingpole","fishing_pole","fishingrod","fishing_rod"},
            _=>new[]{c}
        };

        /// <summary>
        /// Tries the exact key, then the Slasher or TwinBlades alias; the alias checks are
        /// case-sensitive, and on failure value is empty.
        /// </summary>
        static bool TryClassValue(Dictionary<string,string> values,string weaponClass,out string value){
            if(values.TryGetValue(weaponClass,out value))return true;
            string alias=weaponClass=="Slashers"?"Slasher":weaponClass=="Twinblade"?"TwinBlades":"";
            if(alias.Length>0&&values.TryGetValue(alias,out value))return true;
            value="";return false;
        }
        /// <summary>
        /// Only renderers on a HybridModels path under a weapon joint or item model count as
        /// equipped weapon parts.
        /// </summary>
        static bool PersistentEquipmentPath(string path)=>path.Contains("HybridModels",StringComparison.OrdinalIgnoreCase)&&(path.Contains("Weapon01_JNT",StringComparison.OrdinalIgnoreCase)||path.Contains("Weapon02_JNT",StringComparison.OrdinalIgnoreCase)||path.Contains("Item_Model_Weapon",StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Paths naming particles, projectiles, abilities or other effect terms are treated as
        /// short-lived effects and skipped.
        /// </summary>
        static bool TransientEffectPath(string path)=>new[]{"particles","projectile","missile","ability","spell","impact","hitvfx","shockwave","trail","vfx","fx_"}.Any(x=>path.Contains(x,StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Only Crossbow has excluded parts: bolts, arrows and projectiles.
        /// </summary>
        static bool UnsafeClassPart(string weaponClass,string path)=>weaponClass.Equals("Crossbow",StringComparison.OrdinalIgnoreCase)&&new[]{"bolt","arrow","projectile"}.Any(x=>path.Contains(x,StringComparison.OrdinalIgnoreCase));
        static bool EquipmentPath(string p)=>p.Contains("weapon",StringComparison.OrdinalIgnoreCase)||p.Contains("equipment",StringComparison.OrdinalIgnoreCase)||p.Contains("item_model",StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Body, clothing and armour paths are excluded so the aura stays on weapon meshes.
        /// </summary>
        static bool BodyPath(string p)=>new[]{"body","hair","cloth","cape","cloak","armor","armour","head","boots","glove"}.Any(x=>p.Contains(x,StringComparison.OrdinalIgnoreCase));
        static int LodRank(string path)=>path.Replace("_","").ToLowerInvariant() switch{{} v when v.Contains("lod01")||v.Contains("lod1")||v.Contains("lod02")||v.Contains("lod2")=>2,{} v when v.Contains("lod00")||v.Contains("lod0")=>0,_=>1};
        /// <summary>
        /// Builds the full hierarchy path from the root down, joined by '/'.
        /// </summary>
        static string PathOf(Transform t){var p=new List<string>();while(t!=null){p.Add(t.name);t=t.parent;}p.Reverse();return string.Join('/',p);}
        static Color Parse(string s,Color fallback)=>UnityEngine.ColorUtility.TryParseHtmlString(s.StartsWith('#') ? s : "#" + s, out var c) ? c : fallback;
        static void Remove(ulong steamId) { if(Bindings.Remove(steamId,out var b))Destroy(b); }
        /// <summary>
        /// Restores original slots on renderers that still exist, releases clones and leases, then
        /// destroys created roots and owned materials; callers reset RendererCount themselves.
        /// </summary>
        static void Destroy(Binding b){
            foreach(var e in b.Effects){
                e.GlowOverlay?.Dispose();
                if(e.Native!=null)ZalsavioAuraMaterialOwnership.RestoreOwnedSlots(e.Native,e.OriginalSharedMaterials,e.AuraMaterials);
                ZalsavioAuraMaterialOwnership.Release(e);
                foreach(var lease in e.MaskLeases)lease.Dispose();e.MaskLeases.Clear();
            }
            foreach(var root in b.Roots)if(root!=null)ZalsavioWeaponAuraService.DestroyOwnedRoot(root);
            foreach(var material in b.OwnedMaterials)if(material!=null)UnityEngine.Object.Destroy(material);
            b.Effects.Clear();b.Roots.Clear();
        }
        /// <summary>
        /// Tears down every binding and zeroes all timers, so the next Tick scans and rediscovers
        /// presentation objects at once.
        /// </summary>
        internal static void Clear() { foreach (var b in Bindings.Values) Destroy(b); Bindings.Clear();_presentationCandidates=Array.Empty<UnityEngine.Transform>();_nextOwnerDiscovery=_lastMotion=_nextMotion=_nextScan=0f; }

        /// <summary>
        /// One binding per remote Steam ID.
        /// </summary>
        static readonly Dictionary<ulong,Binding> Bindings = new Dictionary<ulong, Binding>();
        /// <summary>
        /// Cached HYB_Vampire transforms, refreshed at most every 10 seconds by
        /// FindPresentationOwner.
        /// </summary>
        static UnityEngine.Transform[] _presentationCandidates=Array.Empty<UnityEngine.Transform>();
        /// <summary>
        /// Newest failure text, reset to "none" by a successful Bind.
        /// </summary>
        static string _lastFailure="none";
        /// <summary>
        /// Per-player state: identity fields compared in Tick, reconcile and owner-search
        /// deadlines, roots and materials this class created, and the weapon renderer effects.
        /// </summary>
        sealed class Binding { internal ulong SteamId; internal Entity Weapon, Character; internal int RendererCount; internal UnityEngine.Vector3 PreviousCharacterPosition; internal bool HasPreviousCharacterPosition; internal UnityEngine.Transform PresentationOwner; internal float NextReconcile, NextOwnerSearch; internal string WeaponClass="",AppearanceId="",ColorId="VoidPurple"; internal readonly List<UnityEngine.GameObject> Roots=new List<UnityEngine.GameObject>(); internal readonly List<UnityEngine.Material> OwnedMaterials=new List<UnityEngine.Material>(); internal readonly List<RemoteEffect> Effects=new List<RemoteEffect>(); }
        /// <summary>
        /// Per-renderer state: Creating stays true until creation finishes, Failed marks a creation
        /// that threw; the rest holds original and cloned materials, leases, created objects and
        /// motion, energy and LOD values for UpdateMotion.
        /// </summary>
        sealed class RemoteEffect { internal bool Creating=true,Failed; internal UnityEngine.Renderer Native; internal UnityEngine.MaterialPropertyBlock Original; internal UnityEngine.Material[] OriginalSharedMaterials=Array.Empty<UnityEngine.Material>(),AuraMaterials=Array.Empty<UnityEngine.Material>(); internal readonly List<ZalsavioMaskAlphaService.Lease> MaskLeases=new List<ZalsavioMaskAlphaService.Lease>(); internal UnityEngine.GameObject Root; internal UnityEngine.TrailRenderer Trail; internal ZalsavioGlowOverlay GlowOverlay; internal UnityEngine.Vector3 Previous; internal bool HasPrevious; internal float AttackEnergy,SmoothedSpeed,AttackHoldUntil; internal UnityEngine.Color Primary,Secondary; internal float Intensity; internal string Lod="NEAR"; internal UnityEngine.Light[] Lights=Array.Empty<UnityEngine.Light>(); internal UnityEngine.LineRenderer[] Lines=Array.Empty<UnityEngine.LineRenderer>(); }
    }
}
