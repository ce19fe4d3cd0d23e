/*
 * Builds a generated metal gauntlet on each hand of the local player's skeleton and keeps it in
 * UnarmedAnchors. ResolveUnarmed finds each side's elbow bone, picks a hand bone below it by name
 * rank or by a distance fallback, then builds one group per hand holding core and outline plates,
 * a punch trail and the finger bones. The piece builders read the UnarmedAnchor's Root,
 * WristLocalOffset, Hand and Forearm, so they only work after the anchor is filled. Results are
 * logged, and an audit summary is stored in _lastClassAudit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Grimoire.Services
{
    internal static partial class ZalsavioWeaponAuraService
    {
        // Unarmed: Voidforged Gauntlets — one diegetic unit per real hand.
        private static void ResolveUnarmed(Vector3 player, bool forceLog = false)
        {
            // Skips the rebuild while both anchors still have a live hand and root. Unity's
            // overloaded null check treats destroyed objects as null, so a destroyed rig or group
            // forces a full rebuild.
            if (UnarmedAnchors.Count == 2 && UnarmedAnchors.All(x => x.Hand != null && x.Root != null)) { _failureStage = "NONE"; return; }
            // Any partial set is destroyed before rebuilding so no stale gauntlet groups stay
            // attached; ToArray snapshots the list before it is cleared.
            foreach (var old in UnarmedAnchors.ToArray()) if (old.Root != null) DestroyOwnedRoot(old.Root);
            UnarmedAnchors.Clear();
            var skeleton = FindLocalSkeletonRoot(player);
            // When no skeleton is found the id is 0, and the missing-skeleton report carries that
            // value.
            int id = skeleton?.GetInstanceID() ?? 0;
            if (skeleton == null) { ReportUnarmedResolution("SKELETON_MISSING", id, forceLog); return; }
            var validated = new List<(string Side, Transform Hand, Transform Forearm, string Method)>();
            foreach (var side in new[] { "Left", "Right" })
            {
                // The search includes inactive transforms, but only active ones whose name
                // contains both the side and "Elbow" (case-insensitive) qualify. A side with no
                // match is skipped, which later fails the two-hand check.
                var elbow = skeleton.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.gameObject.activeInHierarchy && t.name.Contains(side, StringComparison.OrdinalIgnoreCase) && t.name.Contains("Elbow", StringComparison.OrdinalIgnoreCase));
                if (elbow == null) continue;
                // Each candidate keeps the second value Descendants pairs with it, which breaks
                // ties below and bounds the fallback.
                var candidates = Descendants(elbow, 8).Where(x => ValidHandCandidate(x.Item1, side, skeleton, elbow))
                    .Select(x => (x.Item1, x.Item2, Score: HandSemanticRank(x.Item1.name))).ToArray();
                // Only names ranked 75 or higher count; the highest rank wins, and ties go to the
                // smaller second value. With ranks 100 and 90 the 100 bone is chosen.
                var semantic = candidates.Where(x => x.Score >= 75).OrderByDescending(x => x.Score).ThenBy(x => x.Item2).FirstOrDefault();
                // Fallback when no name ranks: take candidates whose second value is 1 to 5, that
                // have children and are not finger, thumb or knuckle bones, then keep the one
                // farthest from the elbow.
                if (semantic.Item1 == null)
                    semantic = candidates.Where(x => x.Item2 > 0 && x.Item2 <= 5 && x.Item1.childCount > 0 && !new[]{"Finger","Thumb","Knuckle"}.Any(t=>x.Item1.name.Contains(t,StringComparison.OrdinalIgnoreCase))).OrderByDescending(x=>Vector3.Distance(x.Item1.position,elbow.position)).FirstOrDefault();
                // Labels the method by rank: 100+ HAND, 90–99 WRIST, 80–89 PALM, and anything
                // lower, including fallback picks and ranks 75–79, is ValidatedFallback.
                if (semantic.Item1 != null) validated.Add((side, semantic.Item1, elbow, semantic.Score >= 100 ? "HAND" : semantic.Score >= 90 ? "WRIST" : semantic.Score >= 80 ? "PALM" : "ValidatedFallback"));
            }
            // Both hands are required; finding only one yields the stage "ANCHORS_1_OF_2" and
            // builds nothing.
            if (validated.Count != 2) { ReportUnarmedResolution($"ANCHORS_{validated.Count}_OF_2", id, forceLog); return; }
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) { _failureStage = "UNARMED_EFFECT_SHADER_MISSING"; return; }
            // The trail material is created once and reused by later rebuilds.
            _effectMaterial ??= new Material(shader) { name = "Grimoire.ZalsavioWeaponEffects.Instance" };
            EnsureGauntletAssets(shader);
            foreach (var item in validated)
            {
                var fingers = ResolveFingerBones(item.Hand, item.Side);
                var (fist, derivation) = DeriveFistCenter(item.Hand, item.Side);
                // The fist center is converted to the hand bone's local space and scaled, so
                // pieces placed from it follow the hand as it animates.
                var local = item.Hand.InverseTransformPoint(fist) * _fistOffsetScale;

                var group = new GameObject($"Grimoire.Zalsavio.ZalsavioAuraOwned.Gauntlet.{item.Side}");
                // Passing false keeps the group at the hand's local origin instead of preserving
                // its world position.
                group.transform.SetParent(item.Hand, false);
                group.transform.localScale = Vector3.one * _gauntletHandScale;

                // One diegetic metal unit: back of the hand + lowered palm guard.
                var wrist=local*0.72f;
                var core = CreateGauntletPiece(group.transform, group.name+".BackHandPlateCore", _gauntletCoreMaterial,
                    wrist+new Vector3(0,0,_gauntletHeight*0.16f), new Vector3(_gauntletLength,_gauntletWidth,_gauntletHeight*0.72f));
                // The outline shares the core's position and is enlarged by the expansion factor;
                // 0.05 makes it 5% larger on every axis.
                var outline = CreateGauntletPiece(group.transform, group.name+".BackHandPlateOutline", _gauntletOutlineMaterial,
                    core.transform.localPosition, new Vector3(_gauntletLength,_gauntletWidth,_gauntletHeight*0.72f)*(1+_gauntletOutlineExpansion));
                var trailAnchor = new GameObject(group.name+".PunchTrailAnchor");
                trailAnchor.transform.SetParent(group.transform, false);
                trailAnchor.transform.localPosition = local;
                var trail = trailAnchor.AddComponent<TrailRenderer>();
                RegisterOwnedRenderer(trail);
                // The trail starts with emitting off, so creating it draws no streak.
                trail.material = _effectMaterial; trail.time = _fistTrailLifetime; trail.startWidth = _fistTrailWidth; trail.endWidth = 0.004f; trail.minVertexDistance = 0.018f; trail.emitting = false; ApplyTrailPalette(trail, 0.82f);

                var anchor = new UnarmedAnchor
                {
                    Side = item.Side, Hand = item.Hand, Forearm = item.Forearm, Root = group, Trail = trail,
                    PalmCore=core, PalmOutline=outline, WristLocalOffset=local,
                    Derivation = derivation,
                    ResolutionMode = fingers.Any ? "DIRECT_HAND_BONES" : "WRIST_FALLBACK",
                    Index01=fingers.I1, Middle01=fingers.M1, Ring01=fingers.R1, Pinky01=fingers.P1, Thumb01=fingers.T1,
                    Index02=fingers.I2, Middle02=fingers.M2, Ring02=fingers.R2, Pinky02=fingers.P2, Thumb02=fingers.T2,
                    Index03=fingers.I3, Middle03=fingers.M3, Ring03=fingers.R3, Pinky03=fingers.P3, Thumb03=fingers.T3
                };
                // These builders read Root, WristLocalOffset, Hand, Forearm and the finger bones
                // set just above, and the energy hierarchy runs after them so every piece exists
                // when it is applied.
                CreateCuff(anchor); CreateBracer(anchor); CreatePalmGuard(anchor); CreateFingerPieces(anchor);
                ApplyGauntletEnergyHierarchy(anchor);
                if(_showUnarmedFistCenters){
                    ApplyGauntletProofColors(anchor);
                    anchor.Proof=CreateFistProof(group.transform,item.Side);
                }
                UnarmedAnchors.Add(anchor);
                Plugin.LogSource.LogInfo($"[Unarmed Fist Center] {item.Side} Wrist={ForwardPath(item.Hand)} World={fist} WristLocal={local} DerivedFrom={derivation}");
            }
            _unarmedSkeletonInstanceId = id; _failureStage = "NONE"; ClassStages["Unarmed"] = "HAND_AURA_CREATED";
            var summary=string.Join(" ",validated.Select(x=>$"{x.Side}Anchor={ForwardPath(x.Hand)} {x.Side}AnchorName={x.Hand.name} {x.Side}Method={x.Method}"));
            var signature=$"{id}:{summary}";
            // The signature joins the skeleton id with both anchor paths and methods, so these
            // lines repeat only when the binding changes or forceLog is set.
            if(forceLog || signature!=_lastUnarmedResolutionSignature){
                _lastUnarmedResolutionSignature=signature;
                Plugin.LogSource.LogInfo($"[Unarmed Anchor Resolution] {summary} Confidence=STRONG");
                // Index 0 is Left and 1 is Right because the side loop runs in that order and
                // exactly two entries passed the count check.
                Plugin.LogSource.LogInfo($"[WeaponAura] Voidforged Gauntlets hand anchors resolved: left={validated[0].Hand.name} right={validated[1].Hand.name}");
                Plugin.LogSource.LogInfo("[WeaponAura] Voidforged Gauntlets bound to 2 hand anchors.");
            }
            // Ownership and selection are only read here for the audit text; they do not gate the
            // build.
            bool owned=ZalsavioStateService.State.UnlockedWeaponAppearances.Contains("VoidforgedGauntlets");
            bool selected=ZalsavioStateService.State.SelectedWeaponAppearances.TryGetValue("Unarmed",out var app)&&app.Equals("VoidforgedGauntlets",StringComparison.OrdinalIgnoreCase);
            // Thumb pieces are counted from finger entries whose name starts with "Thumb", summed
            // across both hands.
            int fingerGroups=UnarmedAnchors.Count(x=>x.GroupedFingerCore!=null),thumbs=UnarmedAnchors.Sum(x=>x.Fingers.Count(f=>f.Name.StartsWith("Thumb",StringComparison.Ordinal)));
            int pieces=UnarmedAnchors.Sum(CountGauntletPieces);
            _lastClassAudit=$"Class=Unarmed AuraId=VoidforgedGauntlets GeometryMode=GENERATED_GAUNTLET Owned={owned} Selected={selected} Hands=2/2 ForearmPieces={UnarmedAnchors.Count(x=>x.BracerCore!=null)} WristPieces={UnarmedAnchors.Count(x=>x.CuffCore!=null)} HandPlates={UnarmedAnchors.Count} KnucklePieces={UnarmedAnchors.Count(x=>x.Knuckle!=null)} FingerGroups={fingerGroups} ThumbPieces={thumbs} Pieces={pieces} Trails=2 Certification=VISUAL_PENDING Rings=REMOVED FailureStage=NONE";
            Plugin.LogSource.LogInfo($"[WeaponAura NewClass Audit] {_lastClassAudit}");
            Plugin.LogSource.LogInfo($"[WeaponAura Unarmed] AuraId=VoidforgedGauntlets ForearmPieces={UnarmedAnchors.Count(x=>x.BracerCore!=null)} WristPieces={UnarmedAnchors.Count(x=>x.CuffCore!=null)} HandPlates={UnarmedAnchors.Count} KnucklePieces={UnarmedAnchors.Count(x=>x.Knuckle!=null)} FingerGroups={fingerGroups} ThumbPieces={thumbs} GeometryMode=GENERATED_GAUNTLET BindResult=SUCCESS");
            ApplyGauntletVisibility();
        }

        /// <summary>
        /// Each of the five fingers times three joints takes the first descendant, inactive ones
        /// included, whose name matches; joints with no match stay null.
        /// </summary>
        private static FingerBones ResolveFingerBones(Transform hand, string side)
        {
            var all = hand.GetComponentsInChildren<Transform>(true);
            Transform Find(string finger, string joint) => all.FirstOrDefault(t => FingerName(t.name, side, finger, joint));
            return new FingerBones(
                Find("Index","01"), Find("Middle","01"), Find("Ring","01"), Find("Pinky","01"), Find("Thumb","01"),
                Find("Index","02"), Find("Middle","02"), Find("Ring","02"), Find("Pinky","02"), Find("Thumb","02"),
                Find("Index","03"), Find("Middle","03"), Find("Ring","03"), Find("Pinky","03"), Find("Thumb","03"));
        }

        /// <summary>
        /// Underscores and hyphens are removed before matching, so "L_Index_01" becomes "LIndex01".
        /// This contains "Index01" and starts with "LIndex", so it matches the left index base
        /// joint. A side is accepted by its full word, a letter prefix on the finger, or a trailing
        /// letter.
        /// </summary>
        private static bool FingerName(string name, string side, string finger, string joint)
        {
            var compact = name.Replace("_", "").Replace("-", "");
            var letter = side == "Left" ? "L" : "R";
            return compact.Contains(finger + joint, StringComparison.OrdinalIgnoreCase)
                && (compact.Contains(side, StringComparison.OrdinalIgnoreCase)
                    || compact.StartsWith(letter + finger, StringComparison.OrdinalIgnoreCase)
                    || compact.EndsWith(letter, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counts the back plate pair as 2, each present core/outline pair as 2, two per finger
        /// entry, and the knuckle parts one each. A hand with palm guard, cuff, bracer, grouped
        /// guard, one finger entry and both knuckle parts gives 2+2+2+2+2+2+1+1 = 14.
        /// </summary>
        private static int CountGauntletPieces(UnarmedAnchor a)
            => 2 + (a.PalmGuardCore != null ? 2 : 0) + (a.CuffCore != null ? 2 : 0) + (a.BracerCore != null ? 2 : 0)
                 + (a.GroupedFingerCore != null ? 2 : 0) + a.Fingers.Count * 2
                 + (a.Knuckle != null ? 1 : 0) + (a.KnuckleOutline != null ? 1 : 0);

        private static void CreatePalmGuard(UnarmedAnchor a)
        {
            // The palm guard shares the back plate's 72% offset but sits lower by 0.32 of the
            // height; its outline expansion is capped at 0.008.
            var pos = a.WristLocalOffset * 0.72f - new Vector3(0, 0, _gauntletHeight * 0.32f);
            var size = new Vector3(_gauntletLength * 0.9f, _gauntletWidth * 0.88f, _gauntletHeight * 0.38f);
            a.PalmGuardCore = CreateGauntletPiece(a.Root.transform, a.Root.name + ".PalmGuardCore", _gauntletCoreMaterial, pos, size);
            a.PalmGuardOutline = CreateGauntletPiece(a.Root.transform, a.Root.name + ".PalmGuardOutline", _gauntletOutlineMaterial, pos, size * (1 + Mathf.Min(_gauntletOutlineExpansion, 0.008f)));
        }

        private static void CreateCuff(UnarmedAnchor a)
        {
            // The cuff sits only 18% of the way toward the fist center and is pushed back along
            // local X by 0.22 of the plate length.
            var pos = a.WristLocalOffset * 0.18f - new Vector3(_gauntletLength * 0.22f, 0, 0);
            var size = new Vector3(_gauntletLength * 0.36f, _gauntletWidth * 0.78f, _gauntletHeight * 0.9f);
            a.CuffCore = CreateGauntletPiece(a.Root.transform, a.Root.name + ".WristCuffCore", _gauntletCoreMaterial, pos, size);
            a.CuffOutline = CreateGauntletPiece(a.Root.transform, a.Root.name + ".WristCuffOutline", _gauntletOutlineMaterial, pos, size * (1 + _gauntletOutlineExpansion));
        }

        private static void CreateBracer(UnarmedAnchor a)
        {
            var hand = a.Hand.position;
            var toForearm = a.Forearm.position - hand;
            // When the hand and elbow are closer than about 0.032 units (squared 0.001), no bracer
            // is built and both bracer fields stay null.
            if (toForearm.sqrMagnitude < 0.001f) return;
            float length = toForearm.magnitude * _bracerFraction;
            // The bracer length is that fraction of the hand-to-elbow distance, centered 52% along
            // it; a distance of 0.3 with fraction 0.6 gives length 0.18, centered 0.0936 from the
            // hand.
            var center = hand + toForearm.normalized * length * 0.52f;
            var local = a.Root.transform.InverseTransformPoint(center);
            var direction = a.Root.transform.InverseTransformDirection(toForearm.normalized);
            var size = new Vector3(length, _gauntletWidth * 0.88f, _gauntletHeight * 1.08f);
            a.BracerCore = CreateGauntletPiece(a.Root.transform, a.Root.name + ".ForearmBracerCore", _gauntletCoreMaterial, local, size);
            a.BracerOutline = CreateGauntletPiece(a.Root.transform, a.Root.name + ".ForearmBracerOutline", _gauntletOutlineMaterial, local, size * (1 + _gauntletOutlineExpansion));
            // The rotation turns the box's local X, its length axis, toward the elbow.
            var rotation = Quaternion.FromToRotation(Vector3.right, direction);
            a.BracerCore.transform.localRotation = rotation;
            a.BracerOutline.transform.localRotation = rotation;
        }

        private static void CreateFingerPieces(UnarmedAnchor a)
        {
            CreateGroupedFingerGuard(a);
            AddFinger(a, "Thumb", a.Thumb01, a.Thumb02, a.Thumb03, 0.9f);
            // The four base joints are gathered, and OfType drops the ones not found.
            var knuckles = new[] { a.Index01, a.Middle01, a.Ring01, a.Pinky01 }.OfType<Transform>().ToArray();
            // The knuckle bridge needs at least two base joints. Its center is their mean: joints
            // at (0,0,0) and (0.04,0,0) put it at (0.02,0,0), which is then converted into the
            // group's local space.
            if (knuckles.Length >= 2)
            {
                var center = knuckles.Aggregate(Vector3.zero, (sum, t) => sum + t.position) / knuckles.Length;
                var size = new Vector3(_gauntletWidth * 0.9f, _fingerThickness * 0.66f, _fingerThickness * 0.52f);
                a.Knuckle = CreateGauntletPiece(a.Root.transform, a.Root.name + ".KnuckleBridgeCore", _gauntletCoreMaterial, a.Root.transform.InverseTransformPoint(center), size);
                a.KnuckleOutline = CreateGauntletPiece(a.Root.transform, a.Root.name + ".KnuckleBridgeOutline", _gauntletOutlineMaterial, a.Root.transform.InverseTransformPoint(center), size * (1 + _gauntletOutlineExpansion));
            }
        }
    }
}
