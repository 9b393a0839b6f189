/*
 * The first member of each enum is its default value, so new users and cases start as Pending,
 * Pending and Unverified.
 */
namespace EzPrms.Configurations
{
    public enum UserStatuses { Pending, Active, Inactive }

    public enum QualificationStatuses { Pending, Qualified, Disqualified }

    public enum VerificationStatuses { Unverified, Verified }
}
