namespace ZaltaTix.Report {
    /// <summary>
    /// Marks a request body of the product's API.
    /// </summary>
    public interface IRainAPI {
    }
}
