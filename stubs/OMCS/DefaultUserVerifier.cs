// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// the user verifier 010 passes to the factory. It accepts every user.
namespace OMCS.Server
{
    public class DefaultUserVerifier
    {
        public virtual bool VerifyUser(string userID)
        {
            return true;
        }
    }
}
