namespace SolreTor.Model
{
    /// <summary>The error member of the backend's replies.</summary>
    public class ApiError
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
