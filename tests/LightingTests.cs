/*
 * Checks lighting in the annex copy. Its lights get realtime twins limited to rendering layer bit
 * 2, and annex meshes gain that bit. Players inside the annex get the bit added to their renderer
 * only after a periodic check.
 */
using System.Linq;
using CrackMorePlayers;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

public class LightingTests
{
    [Fact]
    public void AnnexLightsGetRealtimeTwinsInAFreeLayer()
    {
        Host.Start();
        Frame.Run();
        Transform annex = Host.Find("PF_Quarters (Annex)").transform, level = Host.Find("PF_Quarters").transform;
        Light[] lights = annex.GetComponentsInChildren<Light>(true).Where(l => l.name != "CMP_RealtimeTwin").ToArray();
        Assert.Equal(5, lights.Length);
        foreach (Light light in lights)
        {
            Assert.Equal(1, light.transform.childCount);
            Light twin = light.transform.GetChild(0).GetComponent<Light>();
            Assert.Equal((light.type, light.color, light.intensity, light.range, light.spotAngle, light.innerSpotAngle),
                (twin.type, twin.color, twin.intensity, twin.range, twin.spotAngle, twin.innerSpotAngle));
            // Each twin copies the light's settings, casts no shadows, and uses the value 2 both
            // in its URP data and in its own mask.
            Assert.Equal((LightShadows.None, 2u, 2), (twin.shadows, twin.GetComponent<UniversalAdditionalLightData>().renderingLayers.value, twin.renderingLayerMask));
        }
        // The annex clock has bit 2 added to its default 1, giving 3. The annex bed and the
        // lobby's own clock stay at 1, and lobby lights get no twins.
        Assert.Equal(3u, annex.Find("SM_Clock").GetComponent<MeshRenderer>().renderingLayerMask);
        Assert.Equal(1u, annex.Find("PF_QuartersRoom (0)/Bed").GetComponent<MeshRenderer>().renderingLayerMask);
        Assert.Equal(1u, level.Find("SM_Clock").GetComponent<MeshRenderer>().renderingLayerMask);
        Assert.All(level.GetComponentsInChildren<Light>(true), l => Assert.Equal(0, l.transform.childCount));
    }

    [Fact]
    public void PlayersInTheAnnexCarryTheLayerAfterTheNextCheck()
    {
        Host.Start();
        Frame.Run(2);
        Player player = GameManager.instance.Join();
        MeshRenderer body = player.GetComponent<MeshRenderer>();
        body.renderingLayerMask = 9;
        player.transform.position = QuartersAnnex.AnnexCenter + Vector3.up;
        Frame.Run();
        // The check doesn't run every frame: one frame later the mask is still 9. Two more frames
        // give 9 | 2 = 11, and three frames after leaving it is back to 9.
        Assert.Equal(9u, body.renderingLayerMask);
        Frame.Run(2);
        Assert.Equal(11u, body.renderingLayerMask);
        player.transform.position = Vector3.zero;
        Frame.Run(3);
        Assert.Equal(9u, body.renderingLayerMask);
    }
}
