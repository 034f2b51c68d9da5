// Stand-in for the HYKB SDK's signed-in user model.
namespace com.m3839.sdk.bean
{
    public class HykbUser
    {
        private readonly string userId;
        private readonly string nick;

        public HykbUser(string userId, string nick)
        {
            this.userId = userId;
            this.nick = nick;
        }

        public string getUserId() => userId;

        public string getNick() => nick;
    }
}
