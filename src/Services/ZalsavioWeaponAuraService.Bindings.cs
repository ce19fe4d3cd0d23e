/*
 * Maintains the live weapon aura bindings: at most about thirty times a second it measures each
 * bound weapon's motion relative to the player, switches its trail on or off and animates lights,
 * motes and trail colour. It also tears bindings down by restoring materials, destroying the
 * objects the aura created and keeping OwnedRendererIds in step so owned renderers can be
 * recognised later. When a renderer's materials change in an unexplained way, the binding is
 * rebuilt and its glow overlay is carried over. Static state ties this together: Bindings,
 * UnarmedAnchors, the shared effect material and the timing fields. Clear resets all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using UnityEngine;

namespace Grimoire.Services
{
    internal static partial class ZalsavioWeaponAuraService
    {
        /// <summary>
        /// Returns the unit axis of the largest component, with ties going to x and then y: (2,2,1)
        /// gives right and (1,3,3) gives up.
        /// </summary>
        private static Vector3 DominantAxis(Vector3 s) =>
            s.x >= s.y && s.x >= s.z ? Vector3.right : s.y >= s.z ? Vector3.up : Vector3.forward;
        private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        /// <summary>
        /// Class names are matched case-insensitively. Any class not listed, such as sword or mace,
        /// gets the last default row. Within this file only TrailLifetime is read from the profile.
        /// </summary>
        private static AuraProfile ClassProfile() => _weaponClass.ToLowerInvariant() switch
        {
            "greatsword" => new(1.022f, 1.038f, 1.24f, 1.55f, 0.23f),
            "reaper" => new(1.024f, 1.040f, 1.26f, 1.50f, 0.25f),
            "spear" => new(1.016f, 1.030f, 1.18f, 1.38f, 0.18f),
            "longbow" => new(1.020f, 1.036f, 1.20f, 1.32f, 0.18f),
            "pistols" => new(1.018f, 1.032f, 1.16f, 1.25f, 0.13f),
            "axes" => new(1.026f, 1.042f, 1.28f, 1.48f, 0.21f),
            _ => new(1.020f, 1.036f, 1.20f, 1.35f, 0.18f),
        };
        private static void Wisp(Transform parent,float radius,float rotation,Color color)
        {
            // Without the shared effect material nothing is created, so after Clear this does
            // nothing until that material exists again.
            if(_effectMaterial==null)return;
            var o=new GameObject("GeometryBoundWisp");o.transform.SetParent(parent,false);
            o.transform.localRotation=Quaternion.Euler(rotation,0,0);
            // Registering the id lets IsOwnedRenderer recognise this line directly, besides the
            // GeometryBoundWisp name prefix.
            var l=o.AddComponent<LineRenderer>();RegisterOwnedRenderer(l);
            // Local tube plane, not a world-space screen arc.
            l.useWorldSpace=false;
            l.loop=false;l.positionCount=10;l.material=_effectMaterial;
            // Width is a tenth of the radius within a fixed band: radius 0.2 gives 0.02, and
            // radius 0.5 gives 0.05, which is capped at 0.035.
            l.startWidth=l.endWidth=Mathf.Clamp(radius*.1f,.012f,.035f);
            l.startColor=l.endColor=new Color(color.r,color.g,color.b,.62f);
            for(int i=0;i<10;i++){
                // Ten points sweep from -0.62π to +0.62π, an open arc of about 223 degrees. The
                // sin(uπ) term pushes the middle of the arc out along local z by up to 22% of the
                // radius, while both ends stay flat.
                float u=i/9f,a=(-.62f+u*1.24f)*Mathf.PI;
                l.SetPosition(i,new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,Mathf.Sin(u*Mathf.PI)*radius*.22f));
            }
        }
        /// <summary>
        /// Builds a tapering two-point streak whose width and alpha both fall to zero at the tip.
        /// Its name prefix VoidMote_ matches OwnedObjectName, although the renderer itself is not
        /// added to OwnedRendererIds.
        /// </summary>
        private static void VoidMote(Transform parent,Vector3 local,float length,int index)
        {
            if(_effectMaterial==null)return;
            var rise=new GameObject($"VoidMote_{index}");rise.transform.SetParent(parent,false);rise.transform.localPosition=local;
            var rail=rise.AddComponent<LineRenderer>();rail.useWorldSpace=false;rail.positionCount=2;
            rail.material=_effectMaterial;
            // Length 1 gives dx = 0.025. The tip sits at (0.3·dx, dx), so the streak rises with a
            // slight lean.
            float dx=Mathf.Clamp(length*.025f,.012f,.038f);
            rail.SetPosition(0,Vector3.zero);rail.SetPosition(1,new Vector3(dx*.3f,dx,0));
            rail.startWidth=dx*.32f;rail.endWidth=0;
            // Even indices use the primary colour and odd ones the secondary, so neighbouring
            // motes alternate.
            var color=index%2==0?_primary:_secondary;
            rail.startColor=new Color(color.r,color.g,color.b,.72f);
            rail.endColor=new Color(color.r,color.g,color.b,0f);
        }
        private static void UpdateBindings(){
            float now=UnityEngine.Time.unscaledTime;
            // This early return also leaves _lastBindingUpdate unchanged, so the first update
            // after an idle stretch gets the 0.1 s cap on dt.
            if(Bindings.Count==0&&UnarmedAnchors.Count==0)return;
            if(now<_nextBindingUpdate)return;
            _nextBindingUpdate=now+1f/30f;
            // dt is clamped so that pauses and the first call give finite speeds. For example, a
            // 0.5 s gap becomes 0.1, and the first call uses the frame delta, but never less than
            // 0.001.
            float dt=_lastBindingUpdate>0?Mathf.Clamp(now-_lastBindingUpdate,.001f,.1f):Mathf.Max(UnityEngine.Time.unscaledDeltaTime,.001f);
            _lastBindingUpdate=now;
            Vector3 player=default;
            bool playerValid=false;var em=default(Unity.Entities.EntityManager);
            Unity.Entities.Entity character=default;
            // When the local character or its LocalToWorld is missing, playerValid stays false,
            // and weapon speed then includes the player's own movement.
            if(CommandService.TryGetLocal(out em,out character)&&em.Exists(character)&&
               em.HasComponent<Unity.Transforms.LocalToWorld>(character)){
                var p=em.GetComponentData<Unity.Transforms.LocalToWorld>(character).Position;player=new(p.x,p.y,p.z);playerValid=true;
            }
            UpdateUnarmed(player,playerValid,dt);
            // The loop runs over a snapshot because ValidateMaterialAssignment can remove a
            // binding and bind a replacement while the loop is running.
            foreach(var b in Bindings.ToArray()){
                if(b.Renderer==null)continue;
                // The material check runs at most every 0.5 s per binding. It runs before the
                // state test but ignores bindings that are not Active.
                if(now>=b.NextMaterialCheck){b.NextMaterialCheck=now+.5f;ValidateMaterialAssignment(b);}
                if(b.State!=BindingState.Active)continue;
                // A failed glow sync drops only the overlay. The binding stays Active and keeps
                // its aura materials.
                try{b.GlowOverlay?.Sync();}
                catch(Exception exception){b.GlowOverlay?.Dispose();b.GlowOverlay=null;Plugin.LogSource.LogWarning(
                    $"[WeaponAura Glow] sync failed; surface retained: {exception.Message}");}
                // For inactive weapons the loop skips ahead, so their previous position and
                // rotation are not refreshed while they are hidden.
                if(!b.Renderer.gameObject.activeInHierarchy)continue;
                float rawSpeed=0;
                if(b.Trail!=null){
                    var pos=b.Trail.transform.position;
                    // The player's own movement is subtracted so only the
                    // weapon's motion relative to the character counts.
                    if(b.HasPreviousPosition){
                        var sourceDelta=pos-b.PreviousPosition;
                        var selfDelta=playerValid&&b.HasPreviousPlayerPosition?player-b.PreviousPlayerPosition:Vector3.zero;
                        // Example: the weapon moves 0.3 units and the player moves 0.25 units the
                        // same way within dt = 1/30 s, which gives 0.05 × 30 = 1.5 units per
                        // second.
                        rawSpeed=(sourceDelta-selfDelta).magnitude/dt;
                    }
                    b.PreviousPosition=pos;b.HasPreviousPosition=true;
                    if(playerValid){b.PreviousPlayerPosition=player;b.HasPreviousPlayerPosition=true;}
                }
                var rotation=b.MeshTransform!=null?b.MeshTransform.rotation:b.Renderer.transform.rotation;
                // This is angular speed in degrees per second. A 10° turn in 1/30 s gives 300°/s,
                // which is enough to start an attack hold.
                float rawAngular=b.HasPreviousRotation?Quaternion.Angle(b.PreviousRotation,rotation)/dt:0;
                b.PreviousRotation=rotation;b.HasPreviousRotation=true;
                b.LinearVelocity=rawSpeed;b.AngularVelocity=rawAngular;
                // The blend factor depends on the frame rate, which keeps the smoothing consistent
                // over time. At dt = 1/30 s it is 1 − e^−0.3 ≈ 0.26 of the distance toward the new
                // speed.
                float responseBlend=1f-Mathf.Exp(-dt*9f);
                b.SmoothedSpeed=Mathf.Lerp(b.SmoothedSpeed,rawSpeed,responseBlend);
                // A fast swing or spin keeps the attack window open for 0.24 s after the last
                // frame that qualifies.
                if((rawSpeed>3f&&b.SmoothedSpeed>1.35f)||rawAngular>185f)
                    b.AttackHoldUntil=now+.24f;
                // AttackEnergy is reset to zero every pass, so attack is 0 and heavy is false
                // here. All of the attack-scaled terms in AnimateLayers therefore contribute
                // nothing.
                b.AttackEnergy=0f;
                if(b.Trail!=null)
                    b.Trail.emitting=now<b.AttackHoldUntil&&rawSpeed>1.45f;
                float attack=b.AttackEnergy;
                bool heavy=false;
                b.AuraState=AuraAnimationState.Idle;
                // Lod is set to NEAR on every pass, so no mote is hidden by the FAR or MID
                // branches when AnimateLayers is called from here.
                b.Lod="NEAR";
                AnimateLayers(b,now,attack,heavy);
            }
        }
        private static float IdleEnergy(Binding binding){
            return 1f;
        }
        private static void AnimateLayers(Binding binding,float now,float attack,bool heavy){
            bool reduced=Plugin.ReducedMotion.Value;
            foreach(var light in binding.EffectLights)
                if(light!=null)light.intensity=.62f*_intensity;
            for(int i=0;i<binding.MoteLines.Count;i++){
                var line=binding.MoteLines[i];
                // FAR hides every mote, and MID hides the odd-indexed half.
                if(binding.Lod=="FAR"||(binding.Lod=="MID"&&i%2!=0)){line.enabled=false;continue;}
                // Because of precedence, reduced motion gives a flat 0.12. Otherwise the speed is
                // 0.34 plus the attack term.
                float speed=reduced?.12f:.34f+attack*.31f,visible_duration=.42f+attack*.25f;
                // A phase offset of 0.173 per mote spreads out their cycles. At speed 0.34 one
                // cycle takes about 2.94 s, and each mote is visible for the first 42% of it,
                // about 1.24 s.
                float u=Mathf.Repeat(now*speed+i*.173f,1f);
                if(u>visible_duration){line.enabled=false;continue;}
                // a is progress through the visible part, from 0 to 1. The rise grows linearly
                // with a while the alpha fades by (1 − a).
                line.enabled=true;float rise=(reduced?.018f:.065f)*(1+attack),a=u/visible_duration;
                line.SetPosition(0,new Vector3(Mathf.Sin(i*2.1f+now*.7f)*rise*a,rise*a,0));
                // The segment is 0.025 long at the start and shrinks to zero as the mote finishes
                // rising.
                line.SetPosition(1,new Vector3(Mathf.Sin(i*2.1f+now*.7f)*rise*a,rise*a+.025f*(1-a),0));
                var color=i%2==0?_primary:_secondary;
                line.startColor=new Color(color.r,color.g,color.b,(1-a)*(.46f+attack*.34f));
                line.endColor=new Color(color.r,color.g,color.b,0);
                line.widthMultiplier=1+attack*.45f;
            }
            if(binding.Trail!=null){
                binding.Trail.time=ClassProfile().TrailLifetime*
                    (reduced?.55f:1f);
                // The trail palette strength is 0.88 while the trail is emitting and 0 otherwise.
                float trailStrength=(binding.Trail.emitting?.88f:0f)+attack*.12f;
                ApplyTrailPalette(binding.Trail,trailStrength);
            }
        }
        private static void RemoveInvalid(){
            // A destroyed renderer compares equal to null in Unity. The snapshot lets Remove run
            // inside the loop.
            foreach(var b in Bindings.Where(x=>x.Renderer==null).ToArray()){Restore(b,"renderer destroyed");Bindings.Remove(b);} }

        private static void Restore(Binding b,string reason)
        {
            // Slots are restored only while the renderer still exists, and always before the aura
            // materials are destroyed further down.
            if(b.Renderer!=null)ZalsavioAuraMaterialOwnership.RestoreOwnedSlots(
                b.Renderer,b.OriginalSharedMaterials,b.AuraMaterials);
            b.State=BindingState.Released;
            b.GlowOverlay?.Dispose();b.GlowOverlay=null;
            DestroyAuraMaterials(b);
            if(b.Effects!=null)DestroyOwnedRoot(b.Effects);
            if(b.Trail!=null)DestroyOwnedRoot(b.Trail.gameObject);
            // The removal count and the last reason are kept for diagnostics.
            _rendererRemoves++;_lastDestroyReason=reason;
            Plugin.LogSource.LogInfo(
                $"[WeaponAura] RENDERER REMOVED bindingId={b.BindingId} rendererId={b.RendererInstanceId} reason={reason}; aura binding retained when equipment selection is unchanged.");
        }
        internal static void Clear(string reason="unbind"){
            // Restore does not change Bindings, so iterating it directly and then clearing it is
            // enough.
            foreach(var b in Bindings)Restore(b,reason);Bindings.Clear();
            foreach(var a in UnarmedAnchors.ToArray()) if(a.Root!=null) DestroyOwnedRoot(a.Root);
            UnarmedAnchors.Clear();
            if(_effectMaterial!=null)UnityEngine.Object.Destroy(_effectMaterial);
            if(_gauntletCoreMaterial!=null)UnityEngine.Object.Destroy(_gauntletCoreMaterial);
            if(_gauntletOutlineMaterial!=null)UnityEngine.Object.Destroy(_gauntletOutlineMaterial);
            if(_gauntletMesh!=null)UnityEngine.Object.Destroy(_gauntletMesh);
            _gauntletOutlineMaterial=null;_gauntletCoreMaterial=null;_gauntletMesh=null;
            if(_channelMaskTexture!=null){UnityEngine.Object.Destroy(_channelMaskTexture);_channelMaskTexture=null;}
            // Resetting the weapon class, appearance and timers, and turning both admin flags back
            // on, leaves the service in its unbound state.
            _effectMaterial=null;_weaponClass=_appearance="";_nextScan=0;_boundAt=0;_adminSurfaceEnabled=true;_adminOutlineEnabled=true;
        }
        internal static void Shutdown(){Clear("shutdown");}
        private static void ValidateMaterialAssignment(Binding binding){
            if(binding.State!=BindingState.Active)return;
            // When the admin surface is disabled, material drift is neither checked nor corrected.
            if(!_adminSurfaceEnabled)return;
            Material[] actual=binding.Renderer.sharedMaterials;
            if(MaterialsMatch(actual,binding.AuraMaterials)){binding.GlowVerified=true;return;}
            // This path assumes OriginalSharedMaterials is at least as long as AuraMaterials,
            // since it is indexed in step.
            if(actual.Length==binding.AuraMaterials.Length&&actual.Select(
                (m,i)=>ZalsavioAuraMaterialOwnership.Same(m,binding.AuraMaterials[i])||
                    ZalsavioAuraMaterialOwnership.Same(m,binding.OriginalSharedMaterials[i])).All(x=>x)){
                // Every slot still holds either the aura material or its original;
                // reapply the aura set without rebinding.
                binding.Renderer.sharedMaterials=binding.AuraMaterials;
                return;
            }
            // Put the originals back in place of our own materials before
            // checking whether the remaining materials can be trusted.
            var sanitized=actual.ToArray();
            for(int i=0;i<sanitized.Length&&i<binding.AuraMaterials.Length;i++)
                if(ZalsavioAuraMaterialOwnership.Same(sanitized[i],binding.AuraMaterials[i]))
                    sanitized[i]=binding.OriginalSharedMaterials[i];
            // If the cleaned material set is not accepted, the binding stays untouched and no aura
            // set is reapplied.
            if(!ZalsavioAuraMaterialOwnership.Trustworthy(sanitized,
                binding.Renderer.GetInstanceID()))return;
            binding.ExternalMaterialReplacement=true;
            Plugin.LogSource.LogWarning(
                $"[WeaponAura] EXTERNAL_MATERIAL_REPLACEMENT rendererId={binding.Renderer.GetInstanceID()}; reconciling affected renderer only.");
            var renderer=binding.Renderer;var path=binding.Path;
            // The overlay is detached before Restore, because Restore disposes whatever
            // GlowOverlay the binding still holds.
            var overlay=binding.GlowOverlay;binding.GlowOverlay=null;
            Restore(binding,"genuine external material change");
            Bindings.Remove(binding);
            Bind(renderer,path,false);
            var replacement=Bindings.FirstOrDefault(b=>b.RendererInstanceId==
                renderer.GetInstanceID()&&b.State==BindingState.Active);
            // The overlay is handed to the new active binding for the same renderer. If there is
            // none, it is disposed so that it does not outlive its binding.
            if(replacement!=null) replacement.GlowOverlay=overlay??replacement.GlowOverlay;else overlay?.Dispose();
        }
        internal static bool IsOwnedRenderer(Renderer renderer){
            if(renderer==null)return false;
            // A renderer counts as owned if its id was registered or if any ancestor, up to the
            // scene root, has an owned name prefix.
            if(OwnedRendererIds.Contains(renderer.GetInstanceID()))return true;
            for(Transform t=renderer.transform;t!=null;t=t.parent)
                if(OwnedObjectName(t.gameObject.name))return true;
            return false;
        }
        internal static void RegisterOwnedRenderer(Renderer renderer){if(renderer!=null)OwnedRendererIds.Add(
            renderer.GetInstanceID());}
        internal static void DestroyOwnedRoot(GameObject root){
            if(root==null)return;
            // Ids are unregistered for every child renderer, including inactive ones, so the set
            // does not keep ids of destroyed objects.
            foreach(var renderer in root.GetComponentsInChildren<Renderer>(true))
                OwnedRendererIds.Remove(renderer.GetInstanceID());
            UnityEngine.Object.Destroy(root);
        }
        /// <summary>
        /// A path is owned if it contains the grimoire.zalsavio text anywhere, or if any segment
        /// between slashes starts with an owned prefix.
        /// </summary>
        private static bool OwnedPath(string path)=>path.Contains("grimoire.zalsavio",StringComparison.OrdinalIgnoreCase)||
            path.Split('/').Any(OwnedObjectName);
        private static bool OwnedObjectName(string name)=>new[]
            {"ZalsavioAura_","AuraRing_","VoidRing_","VoidOrbitRing","AuraTrail_",
             "AuraMote_","VoidMote_","Grimoire.Zalsavio","GeometryGlow","MotionTrail",
             "ValidatedBoundsVoidAnchor","GeometryBoundWisp"}.Any(p=>name.StartsWith(p,
             StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Classes are matched case-insensitively. An unknown class yields only its own name,
        /// unchanged, as the single token.
        /// </summary>
        private static string[] Tokens(string c) => c.ToLowerInvariant() switch
        {
            "greatsword" => new[] { "greatsword", "great_sword", "swordlarge", "twohandsword" },
            "reaper" => new[] { "reaper", "scythe" },
            "pistols" => new[] { "pistol", "gun" },
            "longbow" => new[] { "longbow", "long_bow", "warbow" },
            "spear" => new[] { "spear", "polearm" },
            "axes" => new[] { "axe", "axes" },
            "sword" => new[] { "sword", "1h_sword" },
            "mace" => new[] { "mace", "hammer" },
            "crossbow" => new[] { "crossbow", "cross_bow", "xbow" },
            "slashers" => new[] { "slasher", "slashers" },
            "daggers" => new[] { "dagger", "daggers" },
            "claws" => new[] { "claw", "claws" },
            "whip" => new[] { "whip" },
            "twinblade" => new[] { "twinblade", "twin_blade", "twin blades" },
            "fishingpole" => new[] { "fishingpole", "fishing_pole", "fishingrod", "fishing_rod" },
            _ => new[] { c }
        };
        private static bool TrySelectedAppearance(ZalsavioUiState state,string weaponClass,out string id){
            // The lookup uses the exact class key first. Only Slashers and Twinblade have a second
            // key, so a missing Twinblade entry falls back to TwinBlades.
            if(state.SelectedWeaponAppearances.TryGetValue(weaponClass,out var selected)){id=selected;return true;}
            var vanillaKey=weaponClass switch{"Slashers"=>"Slasher","Twinblade"=>"TwinBlades",_=>""};
            if(vanillaKey.Length>0&&state.SelectedWeaponAppearances.TryGetValue(vanillaKey,out selected)){id=selected;return true;}
            // On failure id is empty rather than null.
            id="";return false;
        }
        private static VoidWeaponAppearanceUiState LegacyPresentation(string weaponClass,string id)=>new()
        {Id=id,Name=id,Description="Locked live-confirmed Zalsavio aura profile",WeaponClass=weaponClass,
         Operational=true,SupportsVfx=true,AuraStatus="Approved",AuraPrimary="6615D8",AuraSecondary="E13DFF",
         AuraIntensity=weaponClass.Equals("Spear",StringComparison.OrdinalIgnoreCase)?1.18f:1f};
        /// <summary>
        /// The failure stage is recorded on every call. Logging is suppressed only when the same
        /// class and stage come twice in a row.
        /// </summary>
        private static void ReportEarlyFailure(string weaponClass,string stage){_failureStage=stage;ClassStages[weaponClass]=stage;
            string key=weaponClass+":"+stage;if(key==_lastEarlyFailure)return;_lastEarlyFailure=key;
            // The zero counts and the False flags are fixed because this path runs before any
            // renderer has been found.
            _lastClassAudit=$"Class={weaponClass} Item={CommandService.LastWeaponItemName} Prefab={CommandService.LastWeaponPrefabGuid} PresentationRoot=none RootValid=False RendererCandidates=0 PersistentRenderers=0 RejectedTemporaryRenderers=0 GeometryResolved=False OverlayCreated=0 SpatialEffectsCreated=0 FailureStage={stage}";
            Plugin.LogSource.LogWarning("[WeaponAura NewClass Audit] "+_lastClassAudit);
            // MISSING marks a class with no selected aura and drives the Owned, Selected and
            // catalog fields in the trace below.
            var state=ZalsavioStateService.State;string auraId=state.SelectedWeaponAppearances.TryGetValue(weaponClass,out var selectedAura)?selectedAura:"MISSING";
            var catalog=auraId!="MISSING"&&state.WeaponAppearances.TryGetValue(auraId,out var catalogEntry)?catalogEntry:null;
            Plugin.LogSource.LogWarning($"[WeaponAuraTrace] EquippedPrefab={CommandService.LastWeaponItemName} PrefabGuid={CommandService.LastWeaponPrefabGuid} DetectedWeaponType={weaponClass} ResolvedWeaponClass={weaponClass} AuraId={auraId} AuraCatalogId={(catalog!=null?catalog.Id:"MISSING")} Owned={(auraId!="MISSING"&&state.UnlockedWeaponAppearances.Contains(auraId))} Selected={(auraId!="MISSING")} ServerAuraClass={(catalog!=null?catalog.WeaponClass:"MISSING")} ClientWeaponClass={weaponClass} RendererCandidates=0 AcceptedRenderers=0 Profile={WeaponAuraProfile.For(weaponClass).WeaponClass} BindResult=FAILED FailureReason={stage}");
        }
        /// <summary>
        /// A path qualifies only if it contains HybridModels and also one of the weapon joint or
        /// item-model names.
        /// </summary>
        private static bool PersistentEquipmentPath(string path)=>path.Contains("HybridModels",StringComparison.OrdinalIgnoreCase)&&
            (path.Contains("Weapon01_JNT",StringComparison.OrdinalIgnoreCase)||path.Contains("Weapon02_JNT",StringComparison.OrdinalIgnoreCase)||
             path.Contains("Item_Model_Weapon",StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Only Crossbow paths that contain bolt, arrow or projectile are treated as unsafe. Every
        /// other class returns false.
        /// </summary>
        private static bool UnsafeClassPart(string weaponClass,string path)=>weaponClass.Equals("Crossbow",
            StringComparison.OrdinalIgnoreCase)&&new[]{"bolt","arrow","projectile"}.Any(x=>path.Contains(x,StringComparison.OrdinalIgnoreCase));
    }
}
