/*
 * Builds, once the real quarters lobby exists, a copy of it raised by Offset, plus a copy of the
 * lab gate, and joins the two through a hatch cut in the real ceiling and the copy's floor, with
 * lined sides and stacked scaffold ladders. Build copies the hierarchy, walks original and copy in
 * parallel to record statically batched renderers and network identities, and strips unwanted
 * objects. It then gives each recorded renderer a new child renderer whose mesh comes from
 * quarters_meshes.bin, keyed by sibling-index path and baked into that renderer's local space. The
 * hatch rectangle is cut twice: from mesh triangles by clipping in x/z, and from box colliders by
 * splitting them into strips. The mesh data, mesh cache and lining mesh are static and outlive a
 * single build, and Contains and LobbyContains return false until a build succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CrackMorePlayers;

// Players beyond the room count get a copy of the quarters lobby stacked above
// the real one, reached through a hatch in the lobby ceiling. Static batching
// is the hard part: it welds the walls into shared mesh and draws them
// directly, so the copied renderers don't draw what they look like. Every
// copied batched renderer therefore gets its own mesh, rebuilt from the
// extracted meshes in quarters_meshes.bin.
internal static class QuartersAnnex
{
    /// <summary>
    /// Shift from the real lobby to the annex, 7 toward -X and 8.9 up, so AnnexCenter works out to
    /// (-39.62, 8.9, 0); the lining height, ladder start and floor hole all derive from it.
    /// </summary>
    internal static readonly Vector3 Offset = new Vector3(-7f, 8.9f, 0f);

    // Centre of the real quarters lobby.
    private static readonly Vector3 OrigCenter = new Vector3(-32.62f, 0f, 0f);

    /// <summary>
    /// Horizontal radius for LobbyContains; Contains uses a wider 16.
    /// </summary>
    private const float LobbyRadius = 9.6f;

    // Garage opening in the lab wall.
    private const string GatePath = "Walls/PF_Lab_WallSection/SM_LabWall_GarageOpening (1)";

    private static readonly string[] DropGateChildren = { "Sound", "Obstacle" };

    // Scaffold parts that don't belong on the hatch ladder.
    private static readonly string[] DropLadderChildren = { "Blocker", "Bolt", "Cube", "PF_ImpactParticles", "Placement Ref" };

    // Lobby objects that only the real lobby keeps.
    private static readonly string[] DropLobbyPrefixes = { "Button", "Message", "Waypoint", "PF_SecurityCamera", "PF_Item_" };

    /// <summary>
    /// Removed from the direct children of every copied PF_QuartersRoom, one level deep only.
    /// </summary>
    private static readonly string[] DropRoomPrefixes = { "PF_Item_", "PF_Whiteboard" };

    /// <summary>
    /// Writable refs to private fields: RoomIndex shifts copied room numbers and HasSpawned is
    /// cleared on copied identities.
    /// </summary>
    private static readonly AccessTools.FieldRef<QuartersRoom, int> RoomIndex = AccessTools.FieldRefAccess<QuartersRoom, int>("_playerIndex");
    private static readonly AccessTools.FieldRef<NetworkIdentity, bool> HasSpawned = AccessTools.FieldRefAccess<NetworkIdentity, bool>("hasSpawned");

    internal static bool Built => _annex != null;

    internal static Vector3 AnnexCenter => OrigCenter + Offset;

    /// <summary>
    /// Set only after a whole build returns; null means not built, so EnsureBuilt will try again.
    /// </summary>
    private static GameObject _annex;
    /// <summary>
    /// Read from the bin on first build and kept; keyed by KeyOf paths, with a "G:" prefix for gate
    /// parts.
    /// </summary>
    private static Dictionary<string, MeshData> _meshData;
    /// <summary>
    /// Built meshes by key plus hole rect, shared by renderers with the same key and kept across
    /// builds.
    /// </summary>
    private static readonly Dictionary<string, Mesh> MeshCache = new Dictionary<string, Mesh>();
    private static Mesh _liningMesh;

    internal static bool Contains(Vector3 pos)
    {
        if (!Built)
            return false;
        Vector3 c = AnnexCenter;
        // Vertical band from 0.6 below to 8 above the annex centre, i.e. y between 8.3 and 16.9
        // with the current Offset.
        if (!(pos.y > c.y - 0.6f && pos.y < c.y + 8f))
            return false;
        Vector2 d = new Vector2(pos.x - c.x, pos.z - c.z);
        // Squared comparison: a point 10 out in x/z gives 100 < 256 and is inside, one 17 out
        // gives 289 and is not.
        return d.sqrMagnitude < 16f * 16f;
    }

    internal static bool LobbyContains(Vector3 pos)
    {
        if (!Built)
            return false;
        Vector3 c = AnnexCenter;
        // Band reaching a little lower than Contains (down to 7.9) but a radius of only 9.6, so
        // just the lobby area counts, not the wider 16-unit zone.
        if (!(pos.y > c.y - 1f && pos.y < c.y + 8f))
            return false;
        Vector2 d = new Vector2(pos.x - c.x, pos.z - c.z);
        return d.sqrMagnitude < LobbyRadius * LobbyRadius;
    }

    // Builds the annex once the real quarters exist; until then it returns
    // and can simply be called again.
    internal static void EnsureBuilt()
    {
        if (!Plugin.AnnexEnabled.Value || _annex != null)
            return;

        // Room 0's parent is taken as the lobby root that gets copied.
        QuartersRoom orig = QuartersRoom.Get(0);
        if (orig == null || orig.transform.parent == null)
            return;

        Transform root = orig.transform.parent;
        // Copies are instantiated under this inactive holder so their components stay inactive
        // while they are stripped and renumbered; it is moved into the lobby's scene so the copies
        // land there too.
        GameObject holder = new GameObject("CMP_AnnexHolder");
        holder.SetActive(false);
        SceneManager.MoveGameObjectToScene(holder, root.gameObject.scene);

        try
        {
            // Build throws on any missing part, and _annex is not assigned unless it returns.
            _annex = Build(root, holder.transform);
        }
        catch (Exception e)
        {
            // Everything stays parented under the inactive holder until the
            // end, so only the finished copy is left to clean up here.
            Plugin.Log.LogError("[Annex] build failed, players 5+ will share rooms instead. Every player must see the same result or they will desync.\n" + e);
            if (_annex != null)
                UnityEngine.Object.Destroy(_annex);
            _annex = null;
        }
        finally
        {
            // Build reparents the annex and hatch to the scene root before returning, so
            // destroying the holder removes them only when Build threw.
            UnityEngine.Object.Destroy(holder);
        }
    }

    private static GameObject Build(Transform root, Transform holder)
    {
        // Used below as the shift for copied room indices.
        int count = Plugin.RoomCount;

        LoadMeshData();
        Transform ladderSource = FindLadderSource(root.gameObject.scene);
        Transform gate = FindGate(root.gameObject.scene);

        // Instantiate keeps child order, which Pair relies on.
        GameObject annex = UnityEngine.Object.Instantiate(root.gameObject, holder);
        annex.name = root.name + " (Annex)";

        List<(MeshRenderer original, MeshRenderer target, string key)> visuals =
            new List<(MeshRenderer, MeshRenderer, string)>();
        List<(NetworkIdentity original, NetworkIdentity target)> identities =
            new List<(NetworkIdentity, NetworkIdentity)>();
        // Must run before anything is destroyed, since Pair walks original and copy by child
        // index; entries whose copy is destroyed below turn null and are skipped later.
        Pair(root, annex.transform, root, "", visuals, identities);
        // A world position; the copy sits under the holder at this point.
        annex.transform.position = root.position + Offset;

        foreach (Transform child in Children(annex.transform))
        {
            if (child.name.StartsWith("PF_QuartersRoom"))
            {
                foreach (Transform entry in Children(child))
                {
                    if (StartsWithAny(entry.name, DropRoomPrefixes))
                        UnityEngine.Object.DestroyImmediate(entry.gameObject);
                }
                continue;
            }

            if (StartsWithAny(child.name, DropLobbyPrefixes))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
                continue;
            }

            // Every other child with a network identity anywhere below it goes, except monitors,
            // whose identities get new scene ids in AssignSceneIds.
            if (!child.name.StartsWith("SM_Computer_Monitor") && child.GetComponentInChildren<NetworkIdentity>(true) != null)
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        // Each copied room gets its copied index plus the room count; with 4 rooms, a copy of room
        // 2 becomes room 6.
        foreach (QuartersRoom room in annex.GetComponentsInChildren<QuartersRoom>(true))
            RoomIndex(room) += count;

        GameObject newGate = UnityEngine.Object.Instantiate(gate.gameObject, annex.transform);
        newGate.name = "CMP_AnnexGate";
        // Gate keys are relative to the gate and prefixed so they can't clash with lobby keys;
        // passing null keeps the gate out of scene id assignment.
        Pair(gate, newGate.transform, gate, "G:", visuals, null);
        StripGate(newGate.transform);
        // World scale is set as local scale, which matches the source's world size when the annex
        // root's own scale is one.
        newGate.transform.SetPositionAndRotation(gate.position + Offset, gate.rotation);
        newGate.transform.localScale = gate.lossyScale;

        // World x/z of the hatch: x from -36.45 to -35.15, z from -0.6 to 0.6.
        Rect hatch = HatchRect(HatchCenter);
        Transform floor = annex.transform.Find("SM_QuartersLobby_Floor");
        if (floor == null)
            throw new InvalidOperationException("missing lobby floor");

        foreach ((MeshRenderer original, MeshRenderer target, string key) in visuals)
        {
            if (target == null)
                continue;
            bool isFloor = target.transform == floor;
            // Extracted meshes lie where the real lobby is, so the annex floor's hole is shifted
            // back by Offset, to x from -29.45 to -28.15; every other renderer is copied whole.
            Rect? hole = isFloor ? HatchRect(HatchCenter - Offset) : null;

            RebuildVisual(original, target, key, hole);
        }

        // The copied floor is already in its final place, so its collider takes the world hatch
        // position directly.
        CutBoxCollider(floor.GetComponent<BoxCollider>(), HatchCenter, HatchSizeX, HatchSizeZ);

        AnnexLighting.Setup(annex);
        // After stripping, so only surviving copies receive ids.
        AssignSceneIds(identities);

        // Also cuts the real ceiling, which lies outside the annex.
        GameObject hatchGo = BuildHatch(root, ladderSource, holder, hatch);

        // World poses are kept while leaving the holder that EnsureBuilt destroys.
        annex.transform.SetParent(null, true);
        hatchGo.transform.SetParent(null, true);
        return annex;
    }

    private const float HatchSizeX = 1.3f;
    private const float HatchSizeZ = 1.2f;
    private const float CeilingY = 7.55f;

    private const float LadderPieceHeight = 3f;
    private static readonly Vector3 HatchCenter = new Vector3(-35.8f, 0f, 0f);
    private const string LadderPath = "FBX_Scaffolding_01/SM_Scaffolding_Ladder_01";

    private static Rect HatchRect(Vector3 center)
    {
        // Rect x maps to world x and Rect y to world z; callers read yMin/yMax as z.
        return new Rect(center.x - HatchSizeX / 2f, center.z - HatchSizeZ / 2f, HatchSizeX, HatchSizeZ);
    }

    private static Transform FindGate(Scene scene)
    {
        // The first root named Lab that has the gate path wins; the throw below is caught by
        // EnsureBuilt.
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root.name != "Lab")
                continue;
            Transform gate = root.transform.Find(GatePath);
            if (gate != null)
                return gate;
        }
        throw new InvalidOperationException("quarters gate not found");
    }

    // The copied gate keeps its looks only: no networking and no door parts.
    private static void StripGate(Transform gate)
    {
        foreach (Transform child in Children(gate))
        {
            if (StartsWithAny(child.name, DropGateChildren))
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        // Removed at any depth, inactive children included.
        foreach (NetworkBehaviour b in gate.GetComponentsInChildren<NetworkBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(b);
        foreach (NetworkIdentity id in gate.GetComponentsInChildren<NetworkIdentity>(true))
            UnityEngine.Object.DestroyImmediate(id);
        // Active even when the source gate was inactive.
        gate.gameObject.SetActive(true);
    }

    // A pushable scaffold in the scene supplies the ladder to copy.
    private static Transform FindLadderSource(Scene scene)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (!root.name.StartsWith("PF_PushScaffold"))
                continue;
            Transform ladder = root.transform.Find(LadderPath);
            // A match needs the ladder path and a Ladder component somewhere under it; the first
            // such scaffold is used.
            if (ladder != null && ladder.GetComponentInChildren<Ladder>(true) != null)
                return ladder;
        }
        throw new InvalidOperationException("no scaffold ladder found to copy");
    }

    private static GameObject BuildHatch(Transform root, Transform ladderSource, Transform holder, Rect hatch)
    {
        GameObject go = new GameObject("CMP_QuartersHatch");
        go.transform.SetParent(holder, false);

        // The real ceiling under root, not the copy.
        Transform ceiling = root.Find("Ceiling");
        if (ceiling == null)
            throw new InvalidOperationException("missing lobby ceiling");
        MeshRenderer tile = ceiling.GetComponent<MeshRenderer>();
        // The lining takes the plaster UV of the ceiling vertex nearest the hatch centre. Must be
        // read before the real ceiling is changed, so a missing entry fails with the ceiling whole.
        Vector2 plasterUv = _meshData[KeyOf(ceiling, root)].NearestUv0(HatchCenter + Vector3.up * CeilingY);
        // The original renderer is both source and target: it is hidden and its new child draws
        // the ceiling with the hole; the world hatch rect needs no shift because the mesh was
        // extracted here.
        RebuildVisual(tile, tile, KeyOf(ceiling, root), hatch);
        CutBoxCollider(ceiling.GetComponent<BoxCollider>(), HatchCenter, HatchSizeX, HatchSizeZ);

        // The lining runs from just under the ceiling up to the annex floor.
        float below = CeilingY - 0.1f;
        // With current values below is 7.45 and h is 1.5, so each lining spans y 7.45 to 8.95,
        // centred at 8.2, just past the annex floor.
        float h = Offset.y + 0.05f - below;
        float t = 0.05f;
        Material eggshell = tile.sharedMaterial;
        Vector3 c = HatchCenter;
        // The two x walls sit half a thickness outside the hatch edges and are 0.1 longer in z,
        // closing the corners; the z walls fit between them.
        AddLining(go.transform, eggshell, plasterUv, new Vector3(hatch.xMin - t / 2f, below + h / 2f, c.z), new Vector3(t, h, HatchSizeZ + 2f * t));
        AddLining(go.transform, eggshell, plasterUv, new Vector3(hatch.xMax + t / 2f, below + h / 2f, c.z), new Vector3(t, h, HatchSizeZ + 2f * t));
        AddLining(go.transform, eggshell, plasterUv, new Vector3(c.x, below + h / 2f, hatch.yMin - t / 2f), new Vector3(HatchSizeX, h, t));
        AddLining(go.transform, eggshell, plasterUv, new Vector3(c.x, below + h / 2f, hatch.yMax + t / 2f), new Vector3(HatchSizeX, h, t));

        // Ladder pieces stack downward from the annex floor, facing +X.
        float topPiece = Offset.y;
        Quaternion yaw = Quaternion.LookRotation(Vector3.right);
        // Just outside the hatch's -X edge, at -36.5.
        float face = hatch.xMin - 0.05f;
        // Pieces go at y 8.9, 5.9 and 2.9; at -0.1 the test gives -2.89, not above -0.5, so the
        // loop stops.
        for (float y = topPiece; y - LadderPieceHeight + 0.21f > -0.5f; y -= LadderPieceHeight)
        {
            GameObject piece = UnityEngine.Object.Instantiate(ladderSource.gameObject, go.transform);
            piece.name = "CMP_HatchLadder";
            StripBuildSystem(piece.transform);
            piece.transform.SetPositionAndRotation(new Vector3(face, y, c.z), yaw);
            piece.transform.localScale = Vector3.one;
            piece.SetActive(true);
            // Renderers may be disabled in the source, so each is switched on.
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
                r.enabled = true;
        }

        return go;
    }

    // Keeps only the climbable ladder of a copied scaffold piece.
    private static void StripBuildSystem(Transform piece)
    {
        foreach (Transform child in Children(piece))
        {
            if (StartsWithAny(child.name, DropLadderChildren))
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        // Every script except Ladder is removed.
        foreach (MonoBehaviour b in piece.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!(b is Ladder))
                UnityEngine.Object.DestroyImmediate(b);
        }
        foreach (Collider col in piece.GetComponentsInChildren<Collider>(true))
        {
            // Trigger colliders go unless they share an object with a Ladder; solid colliders
            // stay.
            if (col.isTrigger && col.GetComponent<Ladder>() == null)
                UnityEngine.Object.DestroyImmediate(col);
        }
    }

    // A thin box lining one side of the shaft; all linings share one mesh
    // whose UVs sample a single point of the ceiling texture.
    private static void AddLining(Transform parent, Material material, Vector2 uv, Vector3 center, Vector3 size)
    {
        // The primitive brings its own BoxCollider, which stays.
        GameObject lining = GameObject.CreatePrimitive(PrimitiveType.Cube);
        lining.name = "CMP_HatchLining";
        lining.transform.SetParent(parent, false);
        lining.transform.SetPositionAndRotation(center, Quaternion.identity);
        lining.transform.localScale = size;

        MeshFilter f = lining.GetComponent<MeshFilter>();
        // Made once from the first cube's mesh and reused for every later lining and build, so
        // only the first call's uv takes effect.
        if (_liningMesh == null)
        {
            _liningMesh = UnityEngine.Object.Instantiate(f.sharedMesh);
            _liningMesh.name = "CMP_HatchLining";
            Vector2[] uvs = new Vector2[_liningMesh.vertexCount];
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = uv;
            _liningMesh.uv = uvs;
        }
        f.sharedMesh = _liningMesh;

        if (material != null)
            lining.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    // Replaces the box with up to four boxes around the hole.
    private static void CutBoxCollider(BoxCollider box, Vector3 holeWorld, float sizeX, float sizeZ)
    {
        if (box == null)
            throw new InvalidOperationException("hatch surface has no box collider");
        Transform t = box.transform;
        // Hole centre and half sizes move into the box's local space; summing absolute x and z
        // parts gives the hole's local bounding box under any rotation or scale of the transform.
        Vector3 hc = t.InverseTransformPoint(holeWorld);
        Vector3 hx = t.InverseTransformVector(new Vector3(sizeX / 2f, 0f, 0f));
        Vector3 hz = t.InverseTransformVector(new Vector3(0f, 0f, sizeZ / 2f));
        float halfX = Mathf.Abs(hx.x) + Mathf.Abs(hz.x);
        float halfZ = Mathf.Abs(hx.z) + Mathf.Abs(hz.z);

        Vector3 c = box.center;
        Vector3 s = box.size;
        float xMin = c.x - s.x / 2f, xMax = c.x + s.x / 2f;
        float zMin = c.z - s.z / 2f, zMax = c.z + s.z / 2f;
        float holeXMin = hc.x - halfX, holeXMax = hc.x + halfX;
        float holeZMin = hc.z - halfZ, holeZMax = hc.z + halfZ;
        // Two full-depth strips either side of the hole in x, then two strips over only the hole's
        // x span in front and behind; a 10 by 10 box at 0 with the hole at x 2 gives x -5..1.35
        // and 2.65..5, plus x 1.35..2.65 with z -5..-0.6 and 0.6..5.
        AddBox(box, xMin, holeXMin, zMin, zMax);
        AddBox(box, holeXMax, xMax, zMin, zMax);
        AddBox(box, holeXMin, holeXMax, zMin, holeZMin);
        AddBox(box, holeXMin, holeXMax, holeZMax, zMax);

        // Disabled, not removed; the new boxes sit on the same object.
        box.enabled = false;
    }

    private static void AddBox(BoxCollider like, float x0, float x1, float z0, float z1)
    {
        // Strips thinner than 0.01, such as when the hole touches a box edge, are skipped.
        if (x1 - x0 < 0.01f || z1 - z0 < 0.01f)
            return;
        BoxCollider b = like.gameObject.AddComponent<BoxCollider>();
        b.center = new Vector3((x0 + x1) / 2f, like.center.y, (z0 + z1) / 2f);
        b.size = new Vector3(x1 - x0, like.size.y, z1 - z0);
        b.isTrigger = like.isTrigger;
        b.sharedMaterial = like.sharedMaterial;
    }

    private static void Pair(Transform o, Transform c, Transform root, string keyPrefix, List<(MeshRenderer original, MeshRenderer target, string key)> visuals, List<(NetworkIdentity original, NetworkIdentity target)> identities)
    {
        MeshRenderer renderer = o.GetComponent<MeshRenderer>();
        // Only statically batched renderers are recorded; the target is whatever renderer the copy
        // has, possibly none.
        if (renderer != null && renderer.isPartOfStaticBatch)
            visuals.Add((renderer, c.GetComponent<MeshRenderer>(), keyPrefix + KeyOf(o, root)));

        NetworkIdentity identity = o.GetComponent<NetworkIdentity>();
        if (identity != null && identities != null)
            identities.Add((identity, c.GetComponent<NetworkIdentity>()));

        // Assumes the copy has the same children in the same order, which holds until the copy is
        // first changed.
        for (int i = 0; i < o.childCount; i++)
            Pair(o.GetChild(i), c.GetChild(i), root, keyPrefix, visuals, identities);
    }

    // A fresh mesh for this renderer, baked into local space so the copy can
    // sit anywhere. Identical to the source apart from the optional hole.
    private static void RebuildVisual(MeshRenderer orig, MeshRenderer target, string key, Rect? hole)
    {
        // Holed and whole versions of the same mesh are cached apart.
        string cacheKey = hole.HasValue ? key + "#" + hole.Value : key;
        if (!MeshCache.TryGetValue(cacheKey, out Mesh copy))
        {
            if (!_meshData.TryGetValue(key, out MeshData data))
            {
                Plugin.Log.LogWarning("[Annex] no extracted mesh for '" + orig.name + "' (" + key + "), hiding it");
                target.enabled = false;
                return;
            }
            // Sanity gate: the extracted mesh must lie where the renderer is,
            // or the extraction came from a different game build than the bin.
            Bounds b = orig.bounds;
            // Extracted positions are in world space, so their centroid must fall within the
            // source renderer's world bounds, grown by 0.5.
            b.Expand(0.5f);
            if (!b.Contains(data.Centroid))
            {
                Plugin.Log.LogWarning("[Annex] extracted mesh for '" + orig.name + "' (" + key + ") doesn't match its renderer, hiding it");
                target.enabled = false;
                return;
            }
            copy = MeshCache[cacheKey] = data.ToLocalMesh(orig.transform, orig.name, hole);
        }

        // The child has an identity local transform, so the mesh baked in orig's local space
        // follows target wherever it is.
        GameObject go = new GameObject(orig.name + " (visual)");
        go.layer = target.gameObject.layer;
        go.transform.SetParent(target.transform, false);
        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = copy;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = orig.sharedMaterials;
        mr.shadowCastingMode = orig.shadowCastingMode;
        mr.receiveShadows = orig.receiveShadows;
        mr.lightProbeUsage = orig.lightProbeUsage;
        mr.reflectionProbeUsage = orig.reflectionProbeUsage;
        mr.renderingLayerMask = orig.renderingLayerMask;
        mr.lightmapIndex = orig.lightmapIndex;
        // The lightmap index is kept while scale and offset are reset, with the second UV set
        // taken from the extracted data.
        mr.lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        mr.enabled = orig.enabled;

        // The batched renderer is hidden only once a replacement exists; the two early returns
        // above hide it with nothing in its place.
        target.enabled = false;
    }

    // Sibling-index path from root: the same in every copy of the prefab and
    // in each player's process.
    private static string KeyOf(Transform t, Transform root)
    {
        List<string> parts = new List<string>();
        // Walks up until root, so t must lie under root; the third child of root's first child
        // gives "0/2".
        while (t != root)
        {
            parts.Add(t.GetSiblingIndex().ToString());
            t = t.parent;
        }
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    // Copied scene objects need scene ids of their own; Mirror rejects
    // duplicates. The ids are derived deterministically so every player
    // computes the same ones.
    private static void AssignSceneIds(List<(NetworkIdentity original, NetworkIdentity target)> identities)
    {
        HashSet<ulong> used = new HashSet<ulong>();
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so their ids count
        // as taken too.
        foreach (NetworkIdentity id in Resources.FindObjectsOfTypeAll<NetworkIdentity>())
        {
            if (id.sceneId != 0)
                used.Add(id.sceneId);
        }
        foreach ((NetworkIdentity original, NetworkIdentity target) in identities)
        {
            if (target == null)
                continue;
            // The high 32 bits of the original id are kept and the low 32 become a hash of the
            // original's low half and a salt, so the result depends only on the original id and
            // the ids already taken; attempt bumps the salt until the id is unused.
            ulong bits = original.sceneId & 0xFFFFFFFF00000000UL;
            uint low = (uint)original.sceneId;
            ulong id;
            uint attempt = 0;
            do
            {
                id = bits | Fnv(low, 2720923648u + attempt++);
            } while (used.Contains(id));
            used.Add(id);
            target.sceneId = id;
            // Cleared on each copy.
            HasSpawned(target) = false;
        }
    }

    /// <summary>
    /// FNV-1a over the four bytes of a, low byte first, then those of b.
    /// </summary>
    private static uint Fnv(uint a, uint b)
    {
        uint h = 2166136261u;
        for (int i = 0; i < 4; i++)
        {
            h = (h ^ ((a >> (8 * i)) & 0xFF)) * 16777619u;
        }
        for (int i = 0; i < 4; i++)
        {
            h = (h ^ ((b >> (8 * i)) & 0xFF)) * 16777619u;
        }
        // Zero is mapped to 1, so the low half is never zero.
        return h == 0 ? 1u : h;
    }

    private static List<Transform> Children(Transform t)
    {
        List<Transform> list = new List<Transform>(t.childCount);
        for (int i = 0; i < t.childCount; i++)
            list.Add(t.GetChild(i));
        return list;
    }

    private static bool StartsWithAny(string s, string[] prefixes)
    {
        foreach (string p in prefixes)
        {
            if (s.StartsWith(p, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private sealed class MeshData
    {
        private Vert[] _verts;
        private int[][] _tris;

        internal Vector3 Centroid
        {
            get
            {
                // Average of all positions; the zero vector for an empty mesh.
                Vector3 sum = Vector3.zero;
                foreach (Vert v in _verts)
                    sum += v.P;
                return _verts.Length == 0 ? sum : sum / _verts.Length;
            }
        }

        internal Vector2 NearestUv0(Vector3 world)
        {
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < _verts.Length; i++)
            {
                // Linear scan in world space; on ties the first vertex wins, and an empty mesh
                // gives a zero UV.
                float d = (_verts[i].P - world).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return _verts.Length == 0 ? Vector2.zero : _verts[best].Uv0;
        }

        internal static MeshData Read(BinaryReader r)
        {
            // Layout: vertex count, submesh count, then whole arrays of positions, normals,
            // tangents, UV0 and UV1, then per submesh an index count and its indices.
            int n = r.ReadInt32();
            int subs = r.ReadInt32();
            Vert[] verts = new Vert[n];
            for (int i = 0; i < n; i++)
                verts[i].P = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++)
                verts[i].N = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++)
                verts[i].T = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++)
                verts[i].Uv0 = new Vector2(r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++)
                verts[i].Uv1 = new Vector2(r.ReadSingle(), r.ReadSingle());
            int[][] tris = new int[subs][];
            for (int s = 0; s < subs; s++)
            {
                tris[s] = new int[r.ReadInt32()];
                for (int i = 0; i < tris[s].Length; i++)
                    tris[s][i] = r.ReadInt32();
            }
            return new MeshData { _verts = verts, _tris = tris };
        }

        // Cuts the hole's x/z rectangle out of every triangle, keeping the
        // pieces outside it, so the mesh matches the hole in the collider.
        internal Mesh ToLocalMesh(Transform orig, string name, Rect? hole)
        {
            // A copy, since CutHole appends the vertices of clipped pieces.
            List<Vert> verts = new List<Vert>(_verts);
            int[][] tris = new int[_tris.Length][];
            for (int s = 0; s < _tris.Length; s++)
                tris[s] = hole.HasValue ? CutHole(_tris[s], hole.Value, verts) : _tris[s];

            Matrix4x4 toLocal = orig.worldToLocalMatrix;
            // The transpose of localToWorld is the inverse transpose of worldToLocal, which keeps
            // normals perpendicular under non-uniform scale.
            Matrix4x4 normalToLocal = orig.localToWorldMatrix.transpose;
            int n = verts.Count;
            Vector3[] p = new Vector3[n], nrm = new Vector3[n];
            Vector4[] t = new Vector4[n];
            Vector2[] uv0 = new Vector2[n], uv1 = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vert v = verts[i];
                p[i] = toLocal.MultiplyPoint3x4(v.P);
                nrm[i] = normalToLocal.MultiplyVector(v.N).normalized;
                Vector3 tv = toLocal.MultiplyVector(new Vector3(v.T.x, v.T.y, v.T.z)).normalized;
                // Tangent direction moves to local space; w, the handedness sign, is kept.
                t[i] = new Vector4(tv.x, tv.y, tv.z, v.T.w);
                uv0[i] = v.Uv0;
                uv1[i] = v.Uv1;
            }

            Mesh mesh = new Mesh { name = name + " (annex)" };
            // 16-bit indices reach only 65535 vertices.
            if (n > 65535)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = p;
            mesh.normals = nrm;
            mesh.tangents = t;
            mesh.uv = uv0;
            mesh.uv2 = uv1;
            mesh.subMeshCount = tris.Length;
            for (int s = 0; s < tris.Length; s++)
                mesh.SetTriangles(tris[s], s, false);
            // Bounds are computed once after all submeshes instead of on each SetTriangles call.
            mesh.RecalculateBounds();
            return mesh;
        }

        private static int[] CutHole(int[] tris, Rect hole, List<Vert> verts)
        {
            // Each triangle gives off what lies before xMin, then beyond xMax, then within the
            // middle band what lies before yMin and beyond yMax; the remainder lies inside the
            // hole and is dropped. Only x and z are tested, so walls crossing the rect are cut as
            // well, and every kept piece, clipped or not, adds new vertices.
            List<int> result = new List<int>(tris.Length);
            for (int i = 0; i < tris.Length; i += 3)
            {
                List<Vert> poly = new List<Vert> { verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]] };
                // axis 0 = x, 2 = z. Emit what's outside, keep clipping the rest.
                poly = Peel(poly, 0, hole.xMin, -1, verts, result);
                poly = Peel(poly, 0, hole.xMax, +1, verts, result);
                poly = Peel(poly, 2, hole.yMin, -1, verts, result);
                poly = Peel(poly, 2, hole.yMax, +1, verts, result);
            }
            return result.ToArray();
        }

        // Emits the part of `poly` where sign*(x - c) >= 0 and returns the rest.
        private static List<Vert> Peel(List<Vert> poly, int axis, float c, float sign, List<Vert> verts, List<int> result)
        {
            // An empty remainder ends the peeling of this triangle.
            if (poly.Count < 3)
                return poly;
            List<Vert> outside = Clip(poly, axis, c, sign);
            Emit(outside, verts, result);
            return Clip(poly, axis, c, -sign);
        }

        private static List<Vert> Clip(List<Vert> poly, int axis, float c, float sign)
        {
            List<Vert> output = new List<Vert>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                Vert a = poly[i];
                Vert b = poly[(i + 1) % poly.Count];
                // Signed distances; da/(da - db) locates the crossing, e.g. da 0.3 and db -0.1
                // give 0.75 of the way from a to b.
                float da = sign * (a.P[axis] - c);
                float db = sign * (b.P[axis] - c);
                // The kept side includes points exactly on the line.
                if (da >= 0)
                    output.Add(a);
                if ((da >= 0) != (db >= 0))
                    output.Add(Vert.Lerp(a, b, da / (da - db)));
            }
            return output;
        }

        // Fan triangulation of a convex polygon.
        private static void Emit(List<Vert> poly, List<Vert> verts, List<int> result)
        {
            if (poly.Count < 3)
                return;
            // New vertices are appended and the indices point at them; a 5-sided piece gives 3
            // triangles.
            int first = verts.Count;
            verts.AddRange(poly);
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                result.Add(first);
                result.Add(first + i);
                result.Add(first + i + 1);
            }
        }

        private struct Vert
        {
            public Vector3 P, N;
            public Vector4 T;
            public Vector2 Uv0, Uv1;

            /// <summary>
            /// Normals and tangents aren't renormalised here; ToLocalMesh normalises them.
            /// </summary>
            internal static Vert Lerp(Vert a, Vert b, float f)
            {
                return new Vert
                {
                    P = Vector3.Lerp(a.P, b.P, f),
                    N = Vector3.Lerp(a.N, b.N, f),
                    T = Vector4.Lerp(a.T, b.T, f),
                    Uv0 = Vector2.Lerp(a.Uv0, b.Uv0, f),
                    Uv1 = Vector2.Lerp(a.Uv1, b.Uv1, f),
                };
            }
        }
    }

    private static void LoadMeshData()
    {
        // Loaded once; a throw leaves it null, so the next build reads the file again.
        if (_meshData != null)
            return;
        // The bin is looked for next to the plugin's assembly.
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "quarters_meshes.bin");
        Dictionary<string, MeshData> all = new Dictionary<string, MeshData>();
        using (FileStream fs = File.OpenRead(path))
        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
        using (BinaryReader r = new BinaryReader(gz))
        {
            string magic = new string(r.ReadChars(4));
            if (magic != "CMPQ")
                throw new InvalidDataException(path + ": bad header");
            int version = r.ReadInt32();
            if (version != 1)
                throw new InvalidDataException(path + ": unsupported version");
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Keys are length-prefixed character strings; a repeated key replaces the earlier
                // entry.
                string key = new string(r.ReadChars(r.ReadInt32()));
                all[key] = MeshData.Read(r);
            }
        }
        _meshData = all;
    }
}
