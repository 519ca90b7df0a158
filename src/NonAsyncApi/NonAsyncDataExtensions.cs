/*
 * Wraps asynchronous deployment, deployment lookup and entity creation in blocking calls for
 * callers that cannot use async. Each method forwards its arguments to the matching Async method
 * and blocks on the returned task through Await, so the result or failure surfaces on the calling
 * thread.
 */
namespace Valsadex.NonAsyncApi;

public static class DataExtensions
{
    public static Library Deploy(
        this Transaction destination,
        Library libraryModel,
        Issue.Levels acceptedIssueLevel = default)
        => destination.DeployAsync(libraryModel, acceptedIssueLevel).Await();

    public static Deployment Deploy(
        this Transaction destination,
        SiteModel siteModel,
        Issue.Levels acceptedIssueLevel = default)
        => destination.DeployAsync(siteModel, acceptedIssueLevel).Await();

    public static void Deploy(
        this Transaction destination,
        IEnumerable<Model> models,
        Issue.Levels acceptedIssueLevel = default)
    {
        // Models are deployed one at a time in enumeration order, and each deployment finishes
        // before the next model is read.
        foreach (var model in models)
            switch (model)
            {
                case SiteModel siteModel:
                    destination.Deploy(siteModel, acceptedIssueLevel);
                    break;
                case Library libraryModel:
                    destination.Deploy(libraryModel, acceptedIssueLevel);
                    break;
                default:
                    throw null!;
            }
    }

    public static Deployment GetDeployment(
        this Transaction tx,
        string unversionedDeploymentId)
        => tx.GetDeploymentAsync(unversionedDeploymentId).Await();

    /// <summary>
    /// The nullable return type lets a missing deployment come back as null.
    /// </summary>
    public static Deployment? FindDeployment(
        this Transaction tx,
        string unversionedDeploymentId)
        => tx.FindDeploymentAsync(unversionedDeploymentId).Await();

    public static Entity Create(
        this Entity parent,
        string entityModelName,
        params (string FieldName, object? Value)[] values)
        => parent.CreateAsync(entityModelName, values).Await();
}
