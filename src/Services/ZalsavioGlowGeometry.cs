/*
 * Picks the mesh that best stands for a weapon renderer's visible shape and returns it as this
 * record, or null. Resolve climbs from the renderer to a weapon root with SafeRoot and gathers the
 * descendants that survive Excluded. It scores every skinned mesh and mesh filter found there by
 * hierarchy distance, bounds position and size, name tokens, being a sibling and sharing
 * materials. The highest score wins if it reaches 75. The audit and deep flags only add logging
 * and never change the result.
 */
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Grimoire.Services
{
    internal sealed record ZalsavioGlowGeometry(Component Provider,Mesh Mesh,SkinnedMeshRenderer Skin,AuraGeometryMode Mode,string Classification,float Score)
    {
        /// <summary>
        /// Name fragments matched case-insensitively. A transform is dropped if it or any ancestor
        /// up to the root contains one of them.
        /// </summary>
        static readonly string[] Unsafe="grimoire zalsavioaura particle trail cape hair armor body".Split(' ');
        static string Path(Transform t){var l=new System.Collections.Generic.List<string>();for(Transform x=t;x!=null;x=x.parent)l.Add(x.name);l.Reverse();return string.Join('/',l);}
        /// <summary>
        /// Walks from t toward the scene top and stops after checking root. If root is not an
        /// ancestor, every ancestor is checked.
        /// </summary>
        static bool Excluded(Transform t,Transform root){for(Transform x=t;x;x=x.parent){if(Unsafe.Any(s=>x.name.Contains(s,System.StringComparison.OrdinalIgnoreCase)))return true;if(x==root)break;}return false;}
        /// <summary>
        /// Climbs at most nine levels, since guard runs 0..8. A name with "Item_Model_Weapon", or
        /// with "Weapon_" plus the class, ends the climb at that node. Otherwise the highest node
        /// so far whose name holds the class, or the Slasher/TwinBlades aliases, becomes root. The
        /// climb stops after checking a node named exactly player, character or armature. With no
        /// match, the renderer's own transform is returned.
        /// </summary>
        static Transform SafeRoot(Transform exact,string weaponClass){
            Transform root=exact;
            int guard=0;
            for(var x=exact;x!=null&&guard++<9;x=x.parent)
            {
                var n=x.name;
                if(n.Contains("Item_Model_Weapon",System.StringComparison.OrdinalIgnoreCase)||(n.Contains("Weapon_",System.StringComparison.OrdinalIgnoreCase)&&n.Contains(weaponClass,System.StringComparison.OrdinalIgnoreCase)))
                {
                    root=x;
                    break;
                }

                if(n.Contains(weaponClass,System.StringComparison.OrdinalIgnoreCase)||(weaponClass=="Slashers"&&n.Contains("Slasher",System.StringComparison.OrdinalIgnoreCase))||(weaponClass=="Twinblade"&&n.Contains("TwinBlades",System.StringComparison.OrdinalIgnoreCase)))
                    root=x;
                if(new[]{"player","character","armature"}.Any(s=>n.Equals(s,System.StringComparison.OrdinalIgnoreCase)))break;
            }

            return root;
        }
        /// <summary>
        /// Records each ancestor of a with its depth, then climbs from b until it meets one and
        /// returns the sum of both step counts. The same transform gives 0 and siblings give 1+1=2.
        /// With no shared ancestor it returns 99.
        /// </summary>
        static int Distance(Transform a,Transform b){var da=new System.Collections.Generic.Dictionary<Transform,int>();int i=0;for(var x=a;x;x=x.parent)da[x]=i++;i=0;for(var x=b;x;x=x.parent,i++)if(da.TryGetValue(x,out var d))return d+i;return 99;}
        /// <summary>
        /// Maps all eight local box corners to world space and encloses them, so rotation and scale
        /// widen the box correctly. The seed corner is revisited in the loop, which is harmless.
        /// </summary>
        static Bounds WorldBounds(Transform transform,Bounds local)
        {
            var center=local.center;var extents=local.extents;var first=transform.TransformPoint(center-extents);var bounds=new Bounds(first,Vector3.zero);
            for(int sx=-1;sx<=1;sx+=2)for(int sy=-1;sy<=1;sy+=2)for(int sz=-1;sz<=1;sz+=2)bounds.Encapsulate(transform.TransformPoint(center+Vector3.Scale(extents,new Vector3(sx,sy,sz))));
            return bounds;
        }
        /// <summary>
        /// Adds 8 for each token found in both names. An "arrow" on only one side costs 80 either
        /// way. "plane" costs 20 when it is only on the candidate and 50 when it is only on the
        /// source. Example with class "Longbow", source "Bow_Geo" and candidate "Bow_Geo_Arrow":
        /// bow +8 and geo +8 give 16, then the arrow mismatch brings it to -64.
        /// </summary>
        static float NameScore(string source,string candidate,string weaponClass)
        {
            float score=0;var tokens=new[]{weaponClass,"bow","longbow","geo","weapon"};
            foreach(var t in tokens)if(source.Contains(t,System.StringComparison.OrdinalIgnoreCase)&&candidate.Contains(t,System.StringComparison.OrdinalIgnoreCase))score+=8;
            if(candidate.Contains("arrow",System.StringComparison.OrdinalIgnoreCase)&&!source.Contains("arrow",System.StringComparison.OrdinalIgnoreCase))score-=80;
            if(source.Contains("arrow",System.StringComparison.OrdinalIgnoreCase)&&!candidate.Contains("arrow",System.StringComparison.OrdinalIgnoreCase))score-=80;
            if(candidate.Contains("plane",System.StringComparison.OrdinalIgnoreCase)&&!source.Contains("plane",System.StringComparison.OrdinalIgnoreCase))score-=20;
            if(source.Contains("plane",System.StringComparison.OrdinalIgnoreCase)&&!candidate.Contains("plane",System.StringComparison.OrdinalIgnoreCase))score-=50;
            return score;
        }

        /// <summary>
        /// Any exception becomes a fixed marker, so the log lines that call this cannot throw from
        /// here.
        /// </summary>
        static string TypeName(Component c)
        {
            try
            {
                return "CLR="+c.GetType().FullName+",IL2CPP="+c.GetIl2CppType().FullName;
            }
            catch
            {
                return "type-unavailable";
            }
        }

        /// <summary>
        /// Logs only the names of public instance members that match the keywords and reads no
        /// values. Failures are logged as warnings and swallowed.
        /// </summary>
        static void InspectMembers(Component c)
        {
            static bool Interesting(string n)=>new[]{"mesh","geometry","vertex","model","render","batch","skin","lod","deform"}.Any(x=>n.Contains(x,System.StringComparison.OrdinalIgnoreCase));
            try
            {
                var flags=Il2CppSystem.Reflection.BindingFlags.Instance|Il2CppSystem.Reflection.BindingFlags.Public;
                var props=c.GetIl2CppType().GetProperties(flags).Select(x=>x.Name).Where(Interesting);
                var fields=c.GetIl2CppType().GetFields(flags).Select(x=>x.Name).Where(Interesting);
                if(props.Any()||fields.Any())
                    Plugin.LogSource.LogInfo($"[WeaponAura Component Members] Type={TypeName(c)} Properties={string.Join(',',props)} Fields={string.Join(',',fields)} ReadOnly=True ValuesNotInvoked=True");
            }
            catch(System.Exception e)
            {
                Plugin.LogSource.LogWarning($"[WeaponAura Component Members] Type={TypeName(c)} inspection failed: {e.GetType().Name}");
            }
        }

        internal static ZalsavioGlowGeometry Resolve(Renderer native,string weaponClass,bool audit,bool deep)
        {
            var exact=native.transform;var root=SafeRoot(exact,weaponClass);
            // Inactive children are included. Exclusion is applied before the cap, so the cap of
            // 256 in deep mode or 96 otherwise counts only kept transforms.
            var ts=root.GetComponentsInChildren<Transform>(true).Where(t=>!Excluded(t,root)).Take(deep?256:96).ToArray();
            // Deep-audit dump, which leaves ts and the scoring untouched.
            if(deep&&Plugin.WeaponAuraDiagnostics.Value)
            {
                foreach(var t in ts)
                {
                    var comps=t.GetComponents<Component>().Where(c=>c!=null).ToArray();
                    Plugin.LogSource.LogInfo($"[WeaponAura Longbow Deep Audit] Path={Path(t)} Name={t.name} activeSelf={t.gameObject.activeSelf} activeInHierarchy={t.gameObject.activeInHierarchy} layer={t.gameObject.layer} Components={string.Join(';',comps.Select(TypeName))}");
                    foreach(var c in comps)InspectMembers(c);
                    foreach(var r in t.GetComponents<Renderer>().Where(x=>x!=null))
                        Plugin.LogSource.LogInfo($"[WeaponAura Generic Renderer] Path={Path(t)} Type={TypeName(r)} BaseType={r.GetIl2CppType().BaseType?.FullName} Materials={r.sharedMaterials.Length}/{string.Join(',',r.sharedMaterials.Where(m=>m!=null).Select(m=>m.name))} Shaders={string.Join(',',r.sharedMaterials.Where(m=>m!=null).Select(m=>m.shader?.name))} Bounds={r.bounds.center}/{r.bounds.size} Enabled={r.enabled} ForceOff={r.forceRenderingOff} RenderingLayerMask={r.renderingLayerMask} Sorting={r.sortingLayerID}/{r.sortingOrder} Lightmap={r.lightmapIndex} Shadow={r.shadowCastingMode} ReceiveShadows={r.receiveShadows}");
                    var lod=t.GetComponent<LODGroup>();
                    if(lod!=null)
                    {
                        int i=0;foreach(var c in lod.GetLODs())Plugin.LogSource.LogInfo($"[WeaponAura LOD Audit] Group={Path(t)} LOD={i++} Height={c.screenRelativeTransitionHeight} Renderers={string.Join(';',c.renderers.Where(r=>r!=null).Select(r=>$"{Path(r.transform)}|{TypeName(r)}|active={r.gameObject.activeInHierarchy}"))}");
                    }
                }
            }
            var candidates=new System.Collections.Generic.List<(Component Provider,Mesh Mesh,SkinnedMeshRenderer Skin,AuraGeometryMode Mode,float Score,string Why)>();
            foreach(var t in ts)
            {
                // Skips skinned renderers that ZalsavioWeaponAuraService.IsOwnedRenderer reports.
                // A transform holding both a skinned renderer and a mesh filter adds two
                // candidates.
                if(t.GetComponent<SkinnedMeshRenderer>() is {} sr&&sr.sharedMesh!=null&&!ZalsavioWeaponAuraService.IsOwnedRenderer(sr))Add(sr,sr.sharedMesh,sr,AuraGeometryMode.DIRECT_SKINNED_MESH);
                if(t.GetComponent<MeshFilter>() is {} mf&&mf.sharedMesh!=null)Add(mf,mf.sharedMesh,null,AuraGeometryMode.DIRECT_MESH_FILTER);
                void Add(Component provider,Mesh mesh,SkinnedMeshRenderer skin,AuraGeometryMode mode)
                {
                    // The 1e-3 terms keep the ratio finite when a bounds box has zero size.
                    // Skinned candidates use their renderer's world bounds, and mesh filters use
                    // their mesh bounds transformed by WorldBounds.
                    int steps=Distance(exact,t);var bounds=skin!=null?skin.bounds:WorldBounds(t,mesh.bounds);float centerDelta=Vector3.Distance(native.bounds.center,bounds.center);float ratio=(bounds.size.magnitude+1e-3f)/(native.bounds.size.magnitude+1e-3f);
                    // Each hierarchy step costs 10 and each unit of centre offset costs 12. The
                    // absolute log of the ratio makes half size and double size cost the same,
                    // about 12.5. Example: the renderer's own transform has a distance, offset and
                    // log term of 0, so with "Longbow_Geo" under class "Longbow" it gets 100 + 32
                    // from names + 80 + 15 + 20, which is 247.
                    float score=100-steps*10-centerDelta*12f-Mathf.Abs(Mathf.Log(Mathf.Max(1e-3f,ratio)))*18f+NameScore(exact.name,t.name,weaponClass);
                    if(t==exact)score+=80;
                    // Also true for t==exact, including when both parents are null.
                    if(t.parent==exact.parent)score+=15;
                    var r=t.GetComponent<Renderer>();if(r!=null&&r.sharedMaterials.Any(m=>native.sharedMaterials.Contains(m)))score+=20;
                    candidates.Add((provider,mesh,skin,mode,score,$"distance={steps},centerDelta={centerDelta:0.###},sizeRatio={ratio:0.###}"));
                }
            }
            // With no candidates, FirstOrDefault yields a default tuple whose Mesh is null, and
            // the next check handles that. Equal scores keep their insertion order.
            var ordered=candidates.OrderByDescending(x=>x.Score).ToArray();var top=ordered.FirstOrDefault();
            if(audit||(deep&&Plugin.WeaponAuraDiagnostics.Value))foreach(var x in ordered.Take(deep?64:8))
            {
                var cls=x.Score>=130?"STRONG_MATCH":x.Score>=75?"POSSIBLE_MATCH":x.Score>=30?"WEAK_MATCH":"REJECTED";
                Plugin.LogSource.LogInfo($"[WeaponAura Geometry Candidate] Source={Path(exact)} Provider={Path(x.Provider.transform)} Type={TypeName(x.Provider)} Mesh={x.Mesh.name}/{x.Mesh.GetInstanceID()} Score={x.Score:0.0} Classification={cls} {x.Why}");
            }
            // Fails below 75. The classification only labels the warning, by looking for
            // renderer-like words in the type names of the gathered components.
            if(top.Mesh==null||top.Score<75)
            {
                string classification=ts.SelectMany(t=>t.GetComponents<Component>()).Any(c=>c!=null&&new[]{"render","hybrid","batch","deform"}.Any(x=>TypeName(c).Contains(x,System.StringComparison.OrdinalIgnoreCase)))?"CUSTOM_RENDERER":"UNSUPPORTED";
                Plugin.LogSource.LogWarning($"[WeaponAura] {weaponClass} bound surface=active outline=pending geometry={classification} renderers=1 WeaponPrefabRoot={Path(root)}");
                return null;
            }
            // Only scores of 75 or more reach here, so the result is labelled strong at 130 or
            // above and possible otherwise.
            string match=top.Score>=130?"STRONG_MATCH":"POSSIBLE_MATCH";
            if(audit||(deep&&Plugin.WeaponAuraDiagnostics.Value))
                Plugin.LogSource.LogInfo($"[WeaponAura Geometry Resolved] WeaponClass={weaponClass} Root={Path(root)} SourceRenderer={native.GetInstanceID()} Provider={TypeName(top.Provider)}/{top.Provider.GetInstanceID()} Mesh={top.Mesh.name}/{top.Mesh.GetInstanceID()} Vertices={top.Mesh.vertexCount} SubMeshes={top.Mesh.subMeshCount} Mode={top.Mode} Classification={match} Score={top.Score:0.0}");
            // The match label is stored as the record's Classification.
            return new(top.Provider,top.Mesh,top.Skin,top.Mode,match,top.Score);
        }

    }
}
