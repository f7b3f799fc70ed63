using BossKit;

namespace WizardBoss
{
    // the shared brain driver - see KitBrain for the rules every boss follows.
    public sealed class VaelBrain : KitBrain
    {
    }
}
