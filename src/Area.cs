/*
 * Area entity whose Path and Extent carry its deployment's site caption only when sibling
 * deployments exist; that check runs once, lazily, and is then cached.
 */
namespace Valsadex
{
    public class Area: ContainerEntity
    {
        private Boolean? multipleDeploymentsExist;

        public AreaModel AreaModel => (AreaModel)ItemType;

        private Boolean MultipleDeploymentsExist
        {
            get
            {
                var mult = multipleDeploymentsExist.GetValueOrDefault();

                if (!multipleDeploymentsExist.HasValue)
                {
                    var deploys = GetDeployment().Parent.FindItemsAsync<Deployment>(".*", 1).Await();

                    // Skip(1).Any() is true only for two or more deployments, so a single
                    // deployment leaves Path as the plain Title and Extent empty.
                    multipleDeploymentsExist = mult = deploys.Skip(1).Any();
                    return mult;
                }

                return mult;
            }
        }

        public override String Path => MultipleDeploymentsExist ? GetDeployment().SiteModel.Caption + ">" + Title : Title;

        public override String Extent => MultipleDeploymentsExist ? GetDeployment().SiteModel.Caption : String.Empty;

        public Deployment GetDeployment() => GetAncestor<Deployment>();
    }
}
