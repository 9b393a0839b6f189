using DataLayer.Utils;

namespace DataLayer.Repository.StaffRepo
{
    // Served by StaffService, which also sends the first invitation.
    public interface IStaffRepository
    {
        Task<ResponseType> ResendEmail(Guid userId);
    }
}
