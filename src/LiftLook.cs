/*
 * Builds the scissor lift's look and borrows its sounds. Build strips a cloned vanilla piece and
 * rebuilds it from LiftDesign's shapes, making the shared materials first, because every part
 * reads the static material fields as it is added. Once the game scene exists, Refresh remakes
 * those materials from the scene's chest (or floor) and Dress re-assigns them by each part's name
 * suffix. The sound properties look up vanilla effects lazily through Find, at most once. BeepClip
 * synthesises and caches two beep clips. Report prints a size and material line for each renderer
 * of a placed lift.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ScissorLift
{
    // The look of the lift, drawn by LiftDesign, and the helpers that build, re-skin and
    // describe the prefab, plus the sounds borrowed from vanilla pieces.
    internal static class LiftLook
    {
        /// <summary>
        /// Names given to the part GameObjects that Build creates. Dress matches on name suffixes,
        /// so the rams pick up Bronze and Steel through their "_bronze" and "_steel" endings.
        /// ArmsName ends in no material suffix, which is why Dress compares against it by exact
        /// name.
        /// </summary>
        internal const string BaseName = "sylero_sl_base";
        internal const string ArmsName = "sylero_sl_arms";
        internal const string DeckName = "sylero_sl_deck";
        internal const string LeverName = "sylero_sl_lever";
        internal const string PostName = "sylero_sl_post";
        internal const string PumpName = "sylero_sl_pump";
        internal const string GroundPostName = "sylero_sl_groundpost";
        internal const string GroundLeverName = "sylero_sl_groundlever";
        internal const string HosesName = "sylero_sl_hoses";
        internal const string RamsBronzeName = "sylero_sl_rams_bronze";
        internal const string RamsSteelName = "sylero_sl_rams_steel";
        internal const string DriveName = "sylero_sl_drive";
        internal const string StickName = "sylero_sl_stick";
        internal const string WheelName = "sylero_sl_wheel";
        internal const string SpinName = "sylero_sl_spin";

        /// <summary>
        /// Shared by every lift. MakeAll sets all six, Refresh replaces them with new instances,
        /// and Dress and Build read them, so a part added while one of them is still null gets no
        /// material.
        /// </summary>
        internal static UnityEngine.Material Planks;
        internal static UnityEngine.Material Wood;
        internal static UnityEngine.Material Iron;
        internal static UnityEngine.Material Bronze;
        internal static UnityEngine.Material Steel;
        internal static UnityEngine.Material Leather;
        /// <summary>
        /// Set before the work starts, so Refresh does its work at most once, even when that work
        /// finds no material or throws.
        /// </summary>
        static bool s_refreshed;

        // The sounds the lift makes, copied from vanilla pieces - the creak while it rises
        // and falls, the clank as the lever is thrown or the table stops, the fuel going in,
        // and the gauges' beep. Looked up once; a table that finds nothing just stays silent.
        static UnityEngine.AudioSource s_loopSource;
        static EffectList s_startEffect;
        static EffectList s_stopEffect;
        static EffectList s_fuelEffect;
        /// <summary>
        /// Filled by Find with the comma-joined list of where each sound was found, for example
        /// "creak from Cart, clanks from iron_grate".
        /// </summary>
        static string s_soundsFrom;
        /// <summary>
        /// Set as soon as the scene is there and the search starts, so a sound that was not found
        /// stays null for the rest of the session instead of being searched for again.
        /// </summary>
        static bool s_searched;
        /// <summary>
        /// BeepClip's caches, one per kind, filled on first request.
        /// </summary>
        static UnityEngine.AudioClip s_beep;
        static UnityEngine.AudioClip s_fastBeep;

        // The right material for the piece, even when its first material happens to be a
        // snow one: the plain piece material wins, else the first one that isn't snow.
        internal static UnityEngine.Material PieceMaterial(UnityEngine.GameObject prefab)
        {
            // A null prefab yields null, and MakeMaterials then falls back to its argument.
            if (prefab == null) return null;
            UnityEngine.Material fallback = null;
            // Inactive children count too, and renderers are visited in hierarchy order, so the
            // fallback is the first non-snow material in that order.
            foreach (UnityEngine.MeshRenderer rend in prefab.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            {
                UnityEngine.Material m = rend != null ? rend.sharedMaterial : null;
                if (m == null) continue;
                string sh = m.shader != null ? m.shader.name : "";
                // Material name, object name and shader name are joined and lowercased, so "Snow"
                // in any one of them rules the renderer out. For example, an object named
                // "top_Snow" is skipped even when its shader is Custom/Piece.
                string info = (m.name + "|" + rend.gameObject.name + "|" + sh).ToLowerInvariant();
                if (info.Contains("snow")) continue;    // never dress the lift in snow cover

                // The shader name must match exactly, including case.
                if (sh == "Custom/Piece") return m;     // the plain piece material, e.g. the chest's
                if (fallback == null) fallback = m;
            }
            // Null when no renderer has a material or when every material is a snow one.
            return fallback;
        }

        internal static void MakeMaterials(UnityEngine.Material fallbackBase)
        {
            // Returns early only when all six materials exist, so repeat Build calls reuse them.
            // Refresh bypasses this check by calling MakeAll directly.
            if (Planks != null && Wood != null && Iron != null && Bronze != null
                && Steel != null && Leather != null) return;
            // The order of preference is the chest's material from Jotunn's prefab manager, then
            // the caller's material. If both are null, Make falls back to the Standard shader.
            UnityEngine.Material baseMat = BaseMaterial();
            if (baseMat == null) baseMat = fallbackBase;
            MakeAll(baseMat);
        }

        static void MakeAll(UnityEngine.Material baseMaterial)
        {
            // Wood textures are 128 pixels square, metals 64 and leather 32. Each pixel array is
            // expected to cover the whole square, for example 128 × 128 = 16384 colours.
            Planks = Make(baseMaterial, "planks", LiftDesign.PlankPixels(128), 128);
            Wood = Make(baseMaterial, "darkwood", LiftDesign.DarkWoodPixels(128), 128);
            Iron = Make(baseMaterial, "iron", LiftDesign.IronPixels(64), 64);
            Bronze = Make(baseMaterial, "bronze", LiftDesign.BronzePixels(64), 64);
            Steel = Make(baseMaterial, "steel", LiftDesign.SteelPixels(64), 64);
            Leather = Make(baseMaterial, "leather", LiftDesign.LeatherPixels(32), 32);
        }

        // The material the chest is dressed in, asked of the prefab manager; null when
        // that fails.
        static UnityEngine.Material BaseMaterial()
        {
            try
            {
                // When GetPrefab yields null, PieceMaterial returns null. Anything thrown, for
                // example when the manager is not ready, is caught below.
                return PieceMaterial(Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood"));
            }
            catch (Exception e)
            {
                ScissorLiftPlugin.Log.LogDebug("Finding the chest's material failed: " + e.Message);
                return null;
            }
        }

        static UnityEngine.Material Make(UnityEngine.Material baseMaterial, string name,
            UnityEngine.Color32[] pixels, int size)
        {
            // Created with a mip chain, so the pixels are set into the top level and Apply(true)
            // rebuilds the smaller levels from it before upload. Without Apply the new pixels
            // would never reach the GPU.
            UnityEngine.Texture2D tex = new UnityEngine.Texture2D(size, size,
                UnityEngine.TextureFormat.RGBA32, true);
            tex.name = "sylero_scissorlift_" + name;
            // Repeat makes UVs outside the 0–1 range tile instead of stretching the edge pixels.
            tex.wrapMode = UnityEngine.TextureWrapMode.Repeat;
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(true);

            // A material like the chest's own, carrying only the new texture: the maps, the
            // tint and the emission it would bring along from the chest are cleared.
            UnityEngine.Material m = baseMaterial != null
                ? new UnityEngine.Material(baseMaterial)
                : new UnityEngine.Material(UnityEngine.Shader.Find("Standard"));
            // The material and its texture share the same prefixed name, which makes them easy to
            // tell apart in logs and in Report's output.
            m.name = "sylero_scissorlift_" + name;
            m.mainTexture = tex;
            m.mainTextureScale = UnityEngine.Vector2.one;
            m.mainTextureOffset = UnityEngine.Vector2.zero;
            // Every property is guarded by HasProperty, because the copied shader may not declare
            // it.
            if (m.HasProperty("_Color")) m.color = UnityEngine.Color.white;  // no tint over the texture
            string[] mapProps = { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap",
                "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap" };
            // Each map the shader declares is set to null, so the texture is not combined with the
            // base material's normal, gloss, emission or detail maps.
            foreach (string p in mapProps) if (m.HasProperty(p)) m.SetTexture(p, null);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", UnityEngine.Color.black);
            // The keywords are turned off as well as the maps, so shaders that switch variants on
            // them stop sampling those maps. Disabling a keyword the shader does not use has no
            // effect.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_EMISSION");
            return m;
        }

        // Remakes the materials from the game scene's chest (or floor) and re-dresses the
        // registered lift prefab. Runs once, as soon as the scene is there.
        internal static void Refresh()
        {
            // Before the game scene exists, this returns without setting the flag, so a later call
            // can still do the work.
            if (s_refreshed || ZNetScene.instance == null) return;
            s_refreshed = true;

            try
            {
                // Asks ZNetScene rather than the prefab manager. The chest's material is
                // preferred, and wood_floor's is used only when the chest yields none.
                UnityEngine.GameObject chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                UnityEngine.Material mat = PieceMaterial(chest)
                    ?? PieceMaterial(ZNetScene.instance.GetPrefab("wood_floor"));
                // No material means the flag stays set with nothing remade, and the materials made
                // by Build remain in use.
                if (mat == null) return;
                // All six materials are replaced by new instances. Renderers keep the old ones
                // until Dress reassigns them, and only the registered prefab is re-dressed here.
                MakeAll(mat);

                UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(ScissorLiftPlugin.PiecePrefabName);
                if (prefab != null) Dress(prefab.transform);

                ScissorLiftPlugin.Log.LogInfo("Lift look: " + mat.name + " ("
                    + (mat.shader != null ? mat.shader.name : "no shader") + ").");
            }
            catch (Exception e)
            {
                ScissorLiftPlugin.Log.LogWarning("Making the lift's look failed: " + e.Message);
            }
        }

        // Each part gets the material its name ends in; the arms wear iron.
        internal static void Dress(UnityEngine.Transform lift)
        {
            if (lift == null) return;
            foreach (UnityEngine.MeshRenderer rend in lift.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            {
                // The first matching suffix wins. For example, "deck_wood" gets Wood and
                // "base_iron" gets Iron. A name matching no suffix keeps whatever material it
                // already has.
                string name = rend.gameObject.name;
                UnityEngine.Material mat = null;
                if (name.EndsWith("_planks")) mat = Planks;
                else if (name.EndsWith("_wood")) mat = Wood;
                else if (name.EndsWith("_iron") || name == ArmsName) mat = Iron;
                else if (name.EndsWith("_bronze")) mat = Bronze;
                else if (name.EndsWith("_steel")) mat = Steel;
                else if (name.EndsWith("_leather")) mat = Leather;

                // Assigns only when the material differs, so repeated Dress calls on an already
                // dressed lift change nothing.
                if (mat != null && rend.sharedMaterial != mat) rend.sharedMaterial = mat;
            }
        }

        // What one of these lifts is built from: the scale it's actually at, and for each
        // part its size, how many points its mesh has and which material it wears. `odd`
        // says whether any part's size is not a number or larger than the lift can reach.
        internal static string Report(UnityEngine.Transform lift, float top, out bool odd)
        {
            // lift must not be null, because its scale is read straight away.
            odd = false;
            StringBuilder sb = new StringBuilder();
            UnityEngine.Vector3 s = lift.lossyScale;
            sb.Append("scale " + s.x.ToString("0.###") + "/" + s.y.ToString("0.###") + "/"
                + s.z.ToString("0.###") + ", turned " + lift.eulerAngles.ToString("0"));
            // Generously above the highest point the lift reaches.
            float cap = Math.Max(4f, top + 3f);
            // Includes inactive renderers, so hidden parts are reported and checked as well.
            foreach (UnityEngine.MeshRenderer rend in lift.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            {
                UnityEngine.MeshFilter f = rend.GetComponent<UnityEngine.MeshFilter>();
                UnityEngine.Mesh m = f != null ? f.sharedMesh : null;
                // The bounds are world-space boxes, so the lift's scale and turn enter the sizes.
                // A lift at scale 2 reports parts twice as large. A NaN size on x or y, or any
                // axis above cap, marks the part and sets odd. For example, with top = 2 the cap
                // is max(4, 5) = 5 m. With top = 0.5 the cap is max(4, 3.5) = 4 m.
                UnityEngine.Bounds b = rend.bounds;
                bool wrong = float.IsNaN(b.size.x) || float.IsNaN(b.size.y)
                    || b.size.x > cap || b.size.y > cap || b.size.z > cap;
                if (wrong) odd = true;
                // A part's own scale is appended only when some axis differs from 1 by more than
                // 0.01, which keeps the line short for parts at unit scale.
                UnityEngine.Vector3 sc = rend.transform.lossyScale;
                sb.Append("; " + rend.gameObject.name + (wrong ? " LOOKS WRONG" : "") + ": "
                    + b.size.ToString("0.00") + " m, "
                    + (m != null ? m.vertexCount + " points" : "no mesh") + ", "
                    + (rend.sharedMaterial != null
                        ? rend.sharedMaterial.name + "/"
                            + (rend.sharedMaterial.shader != null ? rend.sharedMaterial.shader.name : "?")
                        : "no material")
                    + (Math.Abs(sc.x - 1f) > 0.01f || Math.Abs(sc.y - 1f) > 0.01f
                        || Math.Abs(sc.z - 1f) > 0.01f ? ", scale " + sc.ToString("0.###") : ""));
            }
            return sb.ToString();
        }

        // The mesh from a shape's vertices, normals, UVs and triangles, into a given mesh
        // or a new one; large shapes get 32-bit indices.
        internal static UnityEngine.Mesh ToMesh(LiftShape shape, string name, UnityEngine.Mesh into = null)
        {
            // Clear empties a reused mesh first. Setting new vertices while old triangles still
            // index past the new vertex count would otherwise be rejected.
            UnityEngine.Mesh m = into != null ? into : new UnityEngine.Mesh();
            m.Clear();
            m.name = name;
            // 16-bit indices reach only 65535 vertices. Above 65000 the mesh switches to 32-bit so
            // a large shape keeps all its triangles.
            if (shape.V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(shape.V);
            m.SetNormals(shape.N);
            m.SetUVs(0, shape.UV);
            m.SetTriangles(shape.T, 0);
            // Normals come from the shape and are not recalculated. Only the bounds are
            // recomputed, so culling matches the new geometry.
            m.RecalculateBounds();
            return m;
        }

        internal static UnityEngine.MeshFilter AddPart(UnityEngine.Transform parent, string name,
            LiftShape shape, UnityEngine.Material material)
        {
            // Takes the parent's layer. Build sets every descendant's layer again at the end in
            // any case.
            UnityEngine.GameObject go = new UnityEngine.GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            UnityEngine.MeshFilter filter = go.AddComponent<UnityEngine.MeshFilter>();
            // Each call makes a new mesh, so no two parts share mesh data.
            filter.sharedMesh = ToMesh(shape, "sylero_scissorlift_" + name);
            UnityEngine.MeshRenderer rend = go.AddComponent<UnityEngine.MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            rend.receiveShadows = true;
            return filter;
        }

        // Strips the cloned piece of its own look and builds the lift in its place from
        // LiftDesign's shapes. The root's origin is the ground.
        internal static void Build(UnityEngine.GameObject prefab)
        {
            // Must come first, because every AddPart below reads the static materials. The cloned
            // piece's own material is the fallback base.
            MakeMaterials(PieceMaterial(prefab));

            // LOD groups are removed from the whole tree. Colliders, renderers and filters are
            // removed only from the root, since the children are destroyed outright next.
            foreach (UnityEngine.LODGroup lod in prefab.GetComponentsInChildren<UnityEngine.LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (UnityEngine.Collider col in prefab.GetComponents<UnityEngine.Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            foreach (UnityEngine.Renderer rend in prefab.GetComponents<UnityEngine.Renderer>())
                UnityEngine.Object.DestroyImmediate(rend);
            foreach (UnityEngine.MeshFilter filter in prefab.GetComponents<UnityEngine.MeshFilter>())
                UnityEngine.Object.DestroyImmediate(filter);
            // Runs backwards because DestroyImmediate removes a child at once, which would shift
            // the indexes of the children after it.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);

            // The damage-state objects and fragment roots belonged to the destroyed children, so
            // they are cleared. Health becomes at least 600: 400 becomes 600 and 1000 stays 1000.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = null;
                wear.m_worn = null;
                wear.m_broken = null;
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_fragmentRoots = new UnityEngine.GameObject[0];
                if (wear.m_nonSolidRenderers != null) wear.m_nonSolidRenderers.Clear();
                wear.m_supports = false;
                wear.m_staticPosition = false;
                wear.m_health = UnityEngine.Mathf.Max(wear.m_health, 600f);
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Place it like a floor or a table: anywhere it fits, no ground beneath or
                // support behind needed, and it can be spun around to line up with anything.
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_waterPiece = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_inCeilingOnly = false;
                piece.m_notOnFloor = false;
                piece.m_onlyInTeleportArea = false;
                piece.m_spaceRequirement = 0f;
                piece.m_onlyInBiome = Heightmap.Biome.None;
                piece.m_canRotate = true;
                // No comfort.
                piece.m_comfort = 0;
            }

            // Captured once and applied to every descendant after everything is built.
            int layer = prefab.layer;
            UnityEngine.Transform root = prefab.transform;

            // The base: a floor laid at the ground.
            UnityEngine.GameObject baseGo = new UnityEngine.GameObject(BaseName) { layer = layer };
            baseGo.transform.SetParent(root, false);
            LiftShape wood = new LiftShape();
            LiftShape iron = new LiftShape();
            LiftDesign.BuildBase(wood, iron);
            AddPart(baseGo.transform, "base_wood", wood, Wood);
            AddPart(baseGo.transform, "base_iron", iron, Iron);
            // The base collider is 2 × 0.08 × 2 m, centred 0.04 up, so it spans from the ground at
            // y 0 to y 0.08.
            UnityEngine.BoxCollider baseCol = baseGo.AddComponent<UnityEngine.BoxCollider>();
            baseCol.size = new UnityEngine.Vector3(2f, 0.08f, 2f);
            baseCol.center = new UnityEngine.Vector3(0f, 0.04f, 0f);

            // The same stage count and lowest height go to the arms, the deck and the rams, so at
            // rest all three line up.
            int stages = LiftDesign.Stages(4f);
            float lowest = LiftDesign.Lowest(stages);    // the deck's lowest height

            // The arms (static mesh, parked lowest; rotates with the root).
            UnityEngine.GameObject armsGo = new UnityEngine.GameObject(ArmsName) { layer = layer };
            armsGo.transform.SetParent(root, false);
            LiftShape armsIron = new LiftShape();
            LiftDesign.BuildArms(armsIron, lowest, stages);
            armsGo.AddComponent<UnityEngine.MeshFilter>().sharedMesh = ToMesh(armsIron, "sylero_scissorlift_arms");
            UnityEngine.MeshRenderer armsRend = armsGo.AddComponent<UnityEngine.MeshRenderer>();
            armsRend.sharedMaterial = Iron;
            armsRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // The deck: moves, so it's a child kinematic body with its own collider.
            UnityEngine.GameObject deck = new UnityEngine.GameObject(DeckName);
            deck.layer = layer;
            deck.transform.SetParent(root, false);
            // The deck starts at the lowest height, and all of its parts are built in the deck's
            // own space.
            deck.transform.localPosition = new UnityEngine.Vector3(0f, lowest, 0f);

            LiftShape deckPlanks = new LiftShape();
            LiftShape deckWood = new LiftShape();
            LiftShape deckIron = new LiftShape();
            LiftDesign.BuildDeck(deckPlanks, deckWood, deckIron);
            // BuildPost adds into the deck's wood and iron shapes, so the post becomes part of the
            // deck meshes rather than a separate object.
            LiftDesign.BuildPost(deckWood, deckIron);
            AddPart(deck.transform, "deck_planks", deckPlanks, Planks);
            AddPart(deck.transform, "deck_wood", deckWood, Wood);
            AddPart(deck.transform, "deck_iron", deckIron, Iron);

            // The lever, so it can be seen to be worked.
            UnityEngine.GameObject lever = new UnityEngine.GameObject(LeverName) { layer = layer };
            lever.transform.SetParent(deck.transform, false);
            // The lever is a child of the deck placed at its pivot, so it rides with the deck and
            // can be turned about that point.
            lever.transform.localPosition = LiftDesign.LeverPivot;
            LiftShape leverWood = new LiftShape();
            LiftShape leverIron = new LiftShape();
            LiftDesign.BuildLever(leverWood, leverIron);
            AddPart(lever.transform, "lever_wood", leverWood, Wood);
            AddPart(lever.transform, "lever_iron", leverIron, Iron);

            // The drive lever's pedestal, fixed with the deck; the stick is separate so
            // only it moves.
            LiftShape driveWood = new LiftShape();
            LiftShape driveIron = new LiftShape();
            LiftDesign.BuildDrivePedestal(driveWood, driveIron);
            AddPart(deck.transform, "drive_wood", driveWood, Wood);
            AddPart(deck.transform, "drive_iron", driveIron, Iron);

            UnityEngine.GameObject stick = new UnityEngine.GameObject(StickName) { layer = layer };
            stick.transform.SetParent(deck.transform, false);
            // The stick's origin is DrivePivot, so turning the stick object swings it about that
            // point while the pedestal stays put.
            stick.transform.localPosition = LiftDesign.DrivePivot;
            LiftShape stickSteel = new LiftShape();
            LiftShape stickIron = new LiftShape();
            LiftDesign.BuildDriveStick(stickSteel, stickIron);
            AddPart(stick.transform, "stick_steel", stickSteel, Steel);
            AddPart(stick.transform, "stick_iron", stickIron, Iron);

            // Kinematic with gravity off, so the body is moved only by code. Interpolation smooths
            // its drawn position between physics steps.
            UnityEngine.Rigidbody rb = deck.AddComponent<UnityEngine.Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.mass = 1f;
            rb.interpolation = UnityEngine.RigidbodyInterpolation.Interpolate;
            UnityEngine.BoxCollider deckCol = deck.AddComponent<UnityEngine.BoxCollider>();
            // The deck collider is 1.96 m wide, just inside the base's 2 m. Centred 0.045 below
            // the deck origin with a height of 0.09, its top lies at the deck origin and its
            // bottom 0.09 m below.
            deckCol.size = new UnityEngine.Vector3(1.96f, 0.09f, 1.96f);
            deckCol.center = new UnityEngine.Vector3(0f, -0.045f, 0f);

            // The post's own collider, on the deck.
            UnityEngine.GameObject postObj = new UnityEngine.GameObject(PostName) { layer = layer };
            postObj.transform.SetParent(deck.transform, false);
            UnityEngine.BoxCollider postCol = postObj.AddComponent<UnityEngine.BoxCollider>();
            // The post collider is 0.85 m tall and centred 0.425 above PostAt, so it rises from
            // PostAt to 0.85 m above it.
            postCol.size = new UnityEngine.Vector3(0.14f, 0.85f, 0.14f);
            postCol.center = LiftDesign.PostAt + new UnityEngine.Vector3(0f, 0.425f, 0f);

            // The drive lever's own collider, sized to the stick's reach.
            UnityEngine.GameObject stickObj = new UnityEngine.GameObject(DriveName) { layer = layer };
            stickObj.transform.SetParent(deck.transform, false);
            UnityEngine.BoxCollider stickCol = stickObj.AddComponent<UnityEngine.BoxCollider>();
            // The collider runs from DriveAt up to the pivot height plus 0.22. If DrivePivot.y
            // were 0.6, it would be 0.82 m tall and centred 0.41 above DriveAt.
            float reach = LiftDesign.DrivePivot.y + 0.22f;
            stickCol.size = new UnityEngine.Vector3(0.14f, reach, 0.14f);
            stickCol.center = LiftDesign.DriveAt + new UnityEngine.Vector3(0f, reach * 0.5f, 0f);

            // The pump, on the root at its place, with one collider around it.
            UnityEngine.GameObject pump = new UnityEngine.GameObject(PumpName) { layer = layer };
            pump.transform.SetParent(root, false);
            // The pump's geometry is built in the pump's own frame, which PlacePump shifts and
            // turns 90° about Y.
            PlacePump(pump.transform);
            LiftShape pumpWood = new LiftShape();
            LiftShape pumpIron = new LiftShape();
            LiftShape pumpBronze = new LiftShape();
            LiftShape pumpSteel = new LiftShape();
            LiftDesign.BuildPump(pumpWood, pumpIron, pumpBronze, pumpSteel);
            AddPart(pump.transform, "pump_wood", pumpWood, Wood);
            AddPart(pump.transform, "pump_iron", pumpIron, Iron);
            AddPart(pump.transform, "pump_bronze", pumpBronze, Bronze);
            AddPart(pump.transform, "pump_steel", pumpSteel, Steel);
            UnityEngine.BoxCollider pumpCol = pump.AddComponent<UnityEngine.BoxCollider>();
            // The collider spans from the ground up to 0.18 above the tank centre, across the
            // pump's x extent, and from PumpMin.z to the firebox's far z. The centre is the
            // midpoint of that span and the size is its extent. If TankCentre.y were 0.72, the
            // height would be 0.9, centred at 0.45.
            UnityEngine.Vector3 pMin = new UnityEngine.Vector3(LiftDesign.PumpMin.x, 0f, LiftDesign.PumpMin.z);
            UnityEngine.Vector3 pMax = new UnityEngine.Vector3(LiftDesign.PumpMax.x,
                LiftDesign.TankCentre.y + 0.13f + 0.05f, LiftDesign.FireboxMax.z);
            pumpCol.center = (pMin + pMax) * 0.5f;
            pumpCol.size = pMax - pMin;

            // The ground-floor control: its post and lever, placed like the pump, with a
            // collider for the post and one for the lever.
            UnityEngine.GameObject groundPost = new UnityEngine.GameObject(GroundPostName) { layer = layer };
            groundPost.transform.SetParent(root, false);
            // Uses the same placement as the pump, so GroundPostAt and GroundLeverPivot are read
            // in the pump's frame.
            PlacePump(groundPost.transform);
            LiftShape gpostWood = new LiftShape();
            LiftShape gpostIron = new LiftShape();
            // The post is built 0.62 m tall, which matches the 0.62 m collider centred 0.31 above
            // GroundPostAt.
            LiftDesign.BuildPostAt(gpostWood, gpostIron, LiftDesign.GroundPostAt, 0.62f, LiftDesign.GroundLeverPivot);
            AddPart(groundPost.transform, "gpost_wood", gpostWood, Wood);
            AddPart(groundPost.transform, "gpost_iron", gpostIron, Iron);
            UnityEngine.BoxCollider gpostCol = groundPost.AddComponent<UnityEngine.BoxCollider>();
            gpostCol.size = new UnityEngine.Vector3(0.14f, 0.62f, 0.14f);
            gpostCol.center = LiftDesign.GroundPostAt + new UnityEngine.Vector3(0f, 0.31f, 0f);
            // A second box on the same object covers 0.5 m above the ground lever's pivot.
            UnityEngine.BoxCollider gleverCol = groundPost.AddComponent<UnityEngine.BoxCollider>();
            gleverCol.size = new UnityEngine.Vector3(0.12f, 0.5f, 0.12f);
            gleverCol.center = LiftDesign.GroundLeverPivot + new UnityEngine.Vector3(0f, 0.25f, 0f);

            UnityEngine.GameObject gleverObj = new UnityEngine.GameObject(GroundLeverName) { layer = layer };
            gleverObj.transform.SetParent(groundPost.transform, false);
            gleverObj.transform.localPosition = LiftDesign.GroundLeverPivot;
            LiftShape gleverWood = new LiftShape();
            LiftShape gleverIron = new LiftShape();
            // Uses the same shapes as the deck lever, pivoted at GroundLeverPivot inside the
            // ground post's frame.
            LiftDesign.BuildLever(gleverWood, gleverIron);
            AddPart(gleverObj.transform, "glever_wood", gleverWood, Wood);
            AddPart(gleverObj.transform, "glever_iron", gleverIron, Iron);

            // The hoses between pump and rams.
            UnityEngine.GameObject hoses = new UnityEngine.GameObject(HosesName) { layer = layer };
            hoses.transform.SetParent(root, false);
            LiftShape hoseLeather = new LiftShape();
            LiftShape hoseIron = new LiftShape();
            LiftDesign.BuildHoses(hoseLeather, hoseIron);
            AddPart(hoses.transform, "hoses_leather", hoseLeather, Leather);
            AddPart(hoses.transform, "hoses_iron", hoseIron, Iron);

            // The rams: bronze tanks and steel pistons, parked lowest.
            LiftShape ramBronze = new LiftShape();
            LiftShape ramSteel = new LiftShape();
            LiftDesign.BuildRams(ramBronze, ramSteel, lowest, stages);
            // The rams go straight onto the root, named by the constants. Those names end in
            // "_bronze" and "_steel", so Dress still finds them.
            AddPart(root, RamsBronzeName, ramBronze, Bronze);
            AddPart(root, RamsSteelName, ramSteel, Steel);

            // Four wheels, each a joint at its hub carrying its steel axle, and a spinning
            // child with the wheel itself.
            for (int i = 0; i < 4; i++)
            {
                // The joints are named with their index appended, from WheelName + "0" to
                // WheelName + "3". Every spinner below carries the same SpinName.
                UnityEngine.GameObject wheelJoint = new UnityEngine.GameObject(WheelName + i);
                wheelJoint.layer = layer;
                wheelJoint.transform.SetParent(root, false);
                wheelJoint.transform.localPosition = LiftDesign.HubAt(i);
                LiftShape axleSteel = new LiftShape();
                // The axle side follows the wheel's x: positive gives 1, and zero or negative
                // gives -1.
                LiftDesign.BuildAxle(axleSteel, LiftDesign.WheelAt(i).x > 0f ? 1 : -1);
                AddPart(wheelJoint.transform, "axle_steel", axleSteel, Steel);

                UnityEngine.GameObject spinner = new UnityEngine.GameObject(SpinName) { layer = layer };
                spinner.transform.SetParent(wheelJoint.transform, false);
                LiftShape wheelWood = new LiftShape();
                LiftShape wheelIron = new LiftShape();
                LiftDesign.BuildWheel(wheelWood, wheelIron);
                AddPart(spinner.transform, "wheel_wood", wheelWood, Wood);
                AddPart(spinner.transform, "wheel_iron", wheelIron, Iron);
            }

            // Snap points: the base's four corners, so structures and floors lock on.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    UnityEngine.GameObject snap = new UnityEngine.GameObject("_snappoint");
                    snap.transform.SetParent(root, false);
                    snap.transform.localPosition = new UnityEngine.Vector3(
                        sx * 2f * 0.5f, 0f, sz * 2f * 0.5f);
                    // Setting an undefined tag throws. In that case the point simply stays
                    // untagged.
                    try { snap.tag = "snappoint"; } catch (Exception) { }
                }
            }

            // This also gives the snap points, which were created without a layer, the prefab's
            // layer.
            foreach (UnityEngine.Transform t in prefab.GetComponentsInChildren<UnityEngine.Transform>(true))
                t.gameObject.layer = layer;

            // The Lift component is added only when missing, so it is never duplicated on the
            // prefab.
            if (prefab.GetComponent<Lift>() == null) prefab.AddComponent<Lift>();
        }

        // Where the pump's place is, as several places need exactly the same one.
        internal static void PlacePump(UnityEngine.Transform t)
        {
            // The pump's frame is 0.43 m along the lift's x and turned 90° about Y. Pump and
            // ground post both rely on this exact placement.
            t.localPosition = new UnityEngine.Vector3(0.43f, 0f, 0f);
            t.localRotation = UnityEngine.Quaternion.Euler(0f, 90f, 0f);
        }

        internal static UnityEngine.AudioSource LoopSource
        {
            // Every sound getter runs Find first. While the scene is missing they return null, and
            // a later access tries again.
            get { Find(); return s_loopSource; }
        }

        internal static EffectList StartEffect
        {
            get { Find(); return s_startEffect; }
        }

        internal static EffectList StopEffect
        {
            get { Find(); return s_stopEffect; }
        }

        internal static EffectList FuelEffect
        {
            get { Find(); return s_fuelEffect; }
        }

        // The cart's wheel creak or the windmill's loop, a door's open and close clanks,
        // and a smelter's fuel sound; the log notes which were found and which not.
        static void Find()
        {
            if (s_searched || ZNetScene.instance == null) return;
            s_searched = true;

            List<string> found = new List<string>();
            List<string> missing = new List<string>();
            try
            {
                UnityEngine.GameObject cartPrefab = ZNetScene.instance.GetPrefab("Cart");
                // The first wheel loop that has a clip, either on its source or in its ZSFX list,
                // is taken. That matches what LoopClip can later play from.
                Vagon cart = cartPrefab != null ? cartPrefab.GetComponent<Vagon>() : null;
                if (cart != null && cart.m_wheelLoops != null)
                {
                    foreach (ZSFX loop in cart.m_wheelLoops)
                    {
                        UnityEngine.AudioSource src = loop != null
                            ? loop.GetComponent<UnityEngine.AudioSource>() : null;
                        if (src != null && (src.clip != null
                            || (loop.m_audioClips != null && loop.m_audioClips.Length > 0)))
                        {
                            s_loopSource = src;
                            found.Add("creak from Cart");
                            break;
                        }
                    }
                }
                // The windmill is tried only when the cart gave no usable source.
                if (s_loopSource == null)
                {
                    UnityEngine.GameObject windmillPrefab = ZNetScene.instance.GetPrefab("windmill");
                    Windmill windmill = windmillPrefab != null ? windmillPrefab.GetComponent<Windmill>() : null;
                    if (windmill != null && windmill.m_sfxLoops != null)
                    {
                        foreach (UnityEngine.AudioSource loop in windmill.m_sfxLoops)
                        {
                            if (loop != null && loop.clip != null)
                            {
                                s_loopSource = loop;
                                found.Add("creak from windmill");
                                break;
                            }
                        }
                    }
                }
                if (s_loopSource == null) missing.Add("creak (Cart, windmill)");

                // Open and close effects may come from different doors. For example, the open
                // sound could come from iron_grate and the close sound from wood_gate. The log
                // then names only the door at which both became set.
                string[] doorPrefabs = { "iron_grate", "wood_gate", "wood_door" };
                foreach (string doorName in doorPrefabs)
                {
                    UnityEngine.GameObject doorPrefab = ZNetScene.instance.GetPrefab(doorName);
                    Door door = doorPrefab != null ? doorPrefab.GetComponent<Door>() : null;
                    if (door == null) continue;
                    if (s_startEffect == null && door.m_openEffects != null && door.m_openEffects.HasEffects())
                        s_startEffect = door.m_openEffects;
                    if (s_stopEffect == null && door.m_closeEffects != null && door.m_closeEffects.HasEffects())
                        s_stopEffect = door.m_closeEffects;
                    if (s_startEffect != null && s_stopEffect != null)
                    {
                        found.Add("clanks from " + doorName);
                        break;
                    }
                }
                if (s_startEffect == null || s_stopEffect == null)
                    missing.Add("clank (iron_grate, wood_gate, wood_door)");

                // The first smelter-type piece in this order whose fuel effect has something to
                // play is used.
                string[] smelterPrefabs = { "smelter", "charcoal_kiln", "blastfurnace" };
                foreach (string smelterName in smelterPrefabs)
                {
                    UnityEngine.GameObject smelterPrefab = ZNetScene.instance.GetPrefab(smelterName);
                    Smelter smelter = smelterPrefab != null ? smelterPrefab.GetComponent<Smelter>() : null;
                    if (smelter != null && smelter.m_fuelAddedEffects != null
                        && smelter.m_fuelAddedEffects.HasEffects())
                    {
                        s_fuelEffect = smelter.m_fuelAddedEffects;
                        found.Add("fuel sound from " + smelterName);
                        break;
                    }
                }
                if (s_fuelEffect == null) missing.Add("fuel sound (smelter, charcoal_kiln, blastfurnace)");
            }
            catch (Exception e)
            {
                // Anything found before the failure is kept, and the missing list reflects only
                // the checks that had already run.
                ScissorLiftPlugin.Log.LogWarning("Looking up the lift's sounds failed: " + e.Message);
            }

            s_soundsFrom = string.Join(", ", found.ToArray());
            if (found.Count > 0)
                ScissorLiftPlugin.Log.LogInfo("Lift sounds: " + s_soundsFrom + ".");
            if (missing.Count > 0)
                ScissorLiftPlugin.Log.LogWarning("No vanilla sound found for the lift's "
                    + string.Join(" and ", missing.ToArray()) + "; that part stays silent.");
        }

        // The gauges' beep, made here once per kind: 880 Hz for 0.4 s, or 1040 Hz for
        // 0.13 s when fast, mono.
        internal static UnityEngine.AudioClip BeepClip(bool fast)
        {
            // The ref local selects which cache field is used, and the assignment at the return
            // stores the new clip straight into that field.
            ref UnityEngine.AudioClip cache = ref (fast ? ref s_fastBeep : ref s_beep);
            if (cache != null) return cache;
            // The clip's length follows whatever BeepSamples returns. At 44100 Hz, a 0.4 s beep
            // would be 17640 samples.
            float[] samples = LiftDesign.BeepSamples(fast ? 1040f : 880f, fast ? 0.13f : 0.40f, 44100);
            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(fast ? "sylero_sl_beep_fast" : "sylero_sl_beep",
                samples.Length, 1, 44100, false);
            clip.SetData(samples, 0);
            return cache = clip;
        }

        // The clip a loop is played from: what the source knows, else what its ZSFX has.
        internal static UnityEngine.AudioClip LoopClip(UnityEngine.AudioSource source)
        {
            if (source == null) return null;
            // A clip on the source itself wins. Otherwise the first clip in its ZSFX list is used.
            if (source.clip != null) return source.clip;
            ZSFX sfx = source.GetComponent<ZSFX>();
            if (sfx != null && sfx.m_audioClips != null && sfx.m_audioClips.Length > 0)
                return sfx.m_audioClips[0];
            return null;
        }

        // Creates the effect at the given place and turns its sounds down by the volume
        // modifier. Quietly nothing, should the effect have nothing to play.
        internal static void Play(EffectList effect, UnityEngine.Vector3 at, float volume)
        {
            // A missing effect or a volume of 0.001 or less plays nothing at all.
            if (effect == null || volume <= 0.001f) return;
            try
            {
                UnityEngine.GameObject[] objs = effect.Create(at, UnityEngine.Quaternion.identity, null, 1f,
                    -1, ZDOID.None);
                if (objs == null) return;
                foreach (UnityEngine.GameObject go in objs)
                {
                    if (go == null) continue;
                    // Inactive children are included, so every ZSFX in each created object gets
                    // the same volume modifier.
                    foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true))
                        sfx.SetVolumeModifier(volume);
                }
            }
            catch (Exception e)
            {
                // A failure is only logged at debug level, so a sound that fails just stays
                // silent.
                ScissorLiftPlugin.Log.LogDebug("Playing a lift sound failed: " + e.Message);
            }
        }
    }
}
