/*
 * Checks the quarters annex that the plug-in builds above the lobby. Each test starts a fresh host
 * with Host.Start, and after Frame.Run advances a frame the copy named "PF_Quarters (Annex)"
 * exists and can be inspected. The tests cover the four extra rooms and their offset, the objects
 * the copy leaves out, and the hatch cut through ceiling and floor with its ladders. They also
 * cover the scene ids of copied network identities, the disabled and failed cases, and renderers
 * whose extracted mesh can't be used.
 */
using System.Collections;
using System.Linq;
using CrackMorePlayers;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

public class AnnexTests
{
    private static Transform Annex => Host.Find("PF_Quarters (Annex)").transform;
    /// <summary>
    /// Compares the squared distance with 1e-6, so points less than 0.001 units apart count as
    /// equal.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).sqrMagnitude < 1e-6f, $"{expected} != {actual}");

    // Strictly inside the hatch: x -36.45 to -35.15, z -0.6 to 0.6.
    private static bool InHatch(float x, float z) => x > -36.449f && x < -35.151f && z > -0.599f && z < 0.599f;

    [Fact]
    public void TheAnnexAddsRooms4To7Above()
    {
        Host.Start();
        Frame.Run();
        Assert.Equal(8, Plugin.RoomCount);
        for (int i = 4; i < 8; i++)
        {
            QuartersRoom room = QuartersRoom.Get(i), below = QuartersRoom.Get(i - 4);
            // Each upper room sits exactly QuartersAnnex.Offset above the room four indices lower
            // (room 5 over room 1, for example) and keeps its spawn point as a direct child.
            Near(below.transform.position + QuartersAnnex.Offset, room.transform.position);
            Assert.Same(room.transform, room.SpawnPoint.parent);
        }
    }

    [Fact]
    public void TheCopyDropsLobbyOnlyObjects()
    {
        Host.Start();
        Frame.Run();
        string[] names = Enumerable.Range(0, Annex.childCount).Select(i => Annex.GetChild(i).name).ToArray();
        Assert.Contains("SM_Computer_Monitor", names);
        Assert.Empty(names.Intersect(new[] { "Button", "Message", "Waypoint", "PF_SecurityCamera", "PF_Item_Crate", "PF_Locker" }));
        // The first four children of the copied room must keep this exact order.
        Assert.Equal(new[] { "SpawnPoint", "Door", "Bed", "Light" }, Enumerable.Range(0, 4).Select(i => Annex.Find("PF_QuartersRoom (0)").GetChild(i).name));
        Transform gate = Annex.Find("CMP_AnnexGate");
        Assert.Equal((null, null), (gate.Find("Sound"), gate.Find("Obstacle")));
        Assert.Null(gate.GetComponent<NetworkIdentity>());
    }

    [Fact]
    public void TheHatchIsCutThroughCeilingAndAnnexFloorAndHoldsTheLadder()
    {
        Host.Start();
        Frame.Run();
        foreach (Transform surface in new[] { Host.Find("Ceiling").transform, Annex.Find("SM_QuartersLobby_Floor") })
        {
            Assert.False(surface.GetComponent<MeshRenderer>().enabled);
            MeshFilter visual = surface.GetComponentsInChildren<MeshFilter>().Single(f => f.name.EndsWith("(visual)"));
            Matrix4x4 m = visual.transform.localToWorldMatrix;
            Vector3[] v = visual.sharedMesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
            int[] tris = visual.sharedMesh.GetTriangles(0);
            // Only triangles whose first vertex normal points up (y above 0.5) add to the area, so
            // the side faces of the slab are left out.
            float top = 0;
            for (int i = 0; i < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]], centre = (a + b + c) / 3f;
                // No triangle's centroid may fall inside the opening.
                Assert.False(InHatch(centre.x, centre.z));
                if (visual.sharedMesh.normals[tris[i]].y > 0.5f) top += Vector3.Cross(b - a, c - a).magnitude / 2;
            }
            // The 400 square unit surface minus the 1.3 by 1.2 hatch gives 400 - 1.56 = 398.44,
            // and the check is made to one decimal place.
            Assert.Equal(400 - 1.3f * 1.2f, top, 1);

            // Only enabled boxes count. Their corners are mapped through the surface's transform,
            // and the four must tile the same 398.44 around the hatch.
            BoxCollider[] boxes = surface.GetComponentsInChildren<BoxCollider>().Where(b => b.enabled).ToArray();
            Assert.Equal(4, boxes.Length);
            float area = 0;
            foreach (BoxCollider box in boxes)
            {
                Vector3 lo = surface.TransformPoint(box.center - box.size / 2), hi = surface.TransformPoint(box.center + box.size / 2);
                Assert.False(InHatch((lo.x + hi.x) / 2, (lo.z + hi.z) / 2));
                area += (hi.x - lo.x) * (hi.z - lo.z);
            }
            Assert.Equal(400 - 1.3f * 1.2f, area, 1);
        }
        // Only direct children of CMP_QuartersHatch are taken. Each ladder has one child, a Ladder
        // component and no network identity, and it counts two colliders including its child's.
        Transform[] parts = Host.Find("CMP_QuartersHatch").GetComponentsInChildren<Transform>().Where(t => t.parent?.name == "CMP_QuartersHatch").ToArray();
        Assert.Equal(4, parts.Count(p => p.name == "CMP_HatchLining"));
        Transform[] ladders = parts.Where(p => p.name == "CMP_HatchLadder").ToArray();
        Assert.Equal(3, ladders.Length);
        Assert.All(ladders, l => Assert.Equal((1, true, false, 2), (l.childCount, l.GetComponent<Ladder>() != null, l.GetComponent<NetworkIdentity>() != null, l.GetComponentsInChildren<Collider>().Length)));
    }

    [Fact]
    public void CopiedIdentitiesGetFreshSceneIdsAgainAfterAReload()
    {
        Host.Start();
        Frame.Run();
        NetworkIdentity[] copies = Annex.GetComponentsInChildren<NetworkIdentity>(true);
        // The build yields five copied identities, none of them spawned yet. After it, every
        // identity has a non-zero sceneId and no two share one.
        Assert.Equal(5, copies.Length);
        Assert.All(copies, c => Assert.False(Traverse.Create(c).Field<bool>("hasSpawned").Value));
        ulong[] all = Resources.FindObjectsOfTypeAll<NetworkIdentity>().Select(i => i.sceneId).ToArray();
        Assert.DoesNotContain(0UL, all);
        Assert.Equal(all.Length, all.Distinct().Count());
        Frame.Run();
        Assert.NotNull(Annex.Find("SM_Computer_Monitor"));
        // After Level.Load and another frame, the rebuilt annex must give its identities the same
        // ids in the same order as the first build.
        Level.Load();
        Frame.Run();
        Assert.Equal(copies.Select(c => c.sceneId), Annex.GetComponentsInChildren<NetworkIdentity>(true).Select(c => c.sceneId));
    }

    [Fact]
    public void NothingIsBuiltWhenDisabledOrWhenTheBuildFails()
    {
        // With Host.AnnexOff in the config, the room count stays at four and no annex is made.
        Host.Start(Host.AnnexOff);
        Frame.Run();
        Assert.Equal(4, Plugin.RoomCount);
        Assert.Null(Host.Find("PF_Quarters (Annex)"));

        Host.Start();
        // Removing the Lab object makes the build fail. The failure is logged, the room count
        // stays at four, and no partial CMP_ or (Annex) object is left behind.
        Object.DestroyImmediate(Host.Find("Lab"));
        Frame.Run();
        Assert.Contains("[Annex] build failed", Host.Log.ToString());
        Assert.Equal(4, Plugin.RoomCount);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("CMP_") || g.name.EndsWith("(Annex)"));
    }

    [Fact]
    public void BatchedRenderersWithoutTheirMeshAreHidden()
    {
        Host.Start();
        ((IDictionary)AccessTools.Field(typeof(QuartersAnnex), "MeshCache").GetValue(null)).Clear();
        // The private static MeshCache is cleared through AccessTools, an unknown copy SM_Extra is
        // added, and the wall is moved 5 units up. Both are then logged, and their annex copies
        // end up hidden with no children.
        Transform root = Host.Find("PF_Quarters").transform, wall = root.Find("SM_QuartersLobby_Wall");
        Object.Instantiate(wall.gameObject, root).name = "SM_Extra";
        wall.position += new Vector3(0, 5, 0);
        Frame.Run();
        Assert.Contains("no extracted mesh for 'SM_Extra'", Host.Log.ToString());
        Assert.Contains("mesh for 'SM_QuartersLobby_Wall' (", Host.Log.ToString());
        Assert.All(new[] { "SM_Extra", "SM_QuartersLobby_Wall" }, n => Assert.Equal((false, 0), (Annex.Find(n).GetComponent<MeshRenderer>().enabled, Annex.Find(n).childCount)));
    }
}
