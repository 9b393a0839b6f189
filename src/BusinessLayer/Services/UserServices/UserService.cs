/*
 * Declares a user service interface and a class implementing it, both with no members.
 */
namespace BusinessLayer.Services.UserServices
{
    public interface IUserService
    {
    }

    public class UserService : IUserService
    {
    }
}
