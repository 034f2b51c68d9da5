// Stand-in for the HYKB aux SDK's listener classes.
namespace HykbAuxSDK.listener
{
    public abstract class HykbAuxInitListener
    {
        public abstract void OnInitFinished(int code, string message);
    }

    public abstract class HykbAuxActivationListener
    {
        public abstract void OnResult(int code, string message);
    }

    public abstract class HykbAuxGiftListener
    {
        public abstract void OnResult(int code, string message, string codeName);
    }

    public abstract class HykbAuxActivationCheckListener
    {
        public abstract void OnActivationCheck(bool hasActivation);
    }
}
