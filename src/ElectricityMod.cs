using BoneLib.BoneMenu;
using MelonLoader;
using ValvaRel.Tools;

[assembly: MelonInfo(typeof(ValvaRel.Power.ElectricityMod), "Electricity", "1.0.0", "ValvaRel")]

namespace ValvaRel.Power;

// The mod the loader starts: it builds the menu once, then ticks the items each frame and each
// physics step.
public class ElectricityMod : MelonMod
{
    public override void OnInitializeMelon() => PowerManager.Initialize(Page.Root);

    public override void OnUpdate() => PowerManager.Update();

    public override void OnFixedUpdate()
    {
        PowerManager.FixedUpdate();
        JointFirm.FixedUpdate();
    }
}
