namespace DataLayer.Enums
{
    // The dashboard sections a generated report can hold; Subscribers and Payments only on the admin side.
    public enum ReportTypes { Reports, Cases, Subscribers, Payments }
}
