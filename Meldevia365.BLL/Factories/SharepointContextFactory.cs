using Microsoft.SharePoint.Client;

namespace Meldevia365.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        ClientContext GetClientContext();
    }

    // Opens a ClientContext on the SharePoint site that the request names in SPHostUrl
    public class SharepointContextFactory : ISharepointContextFactory
    {
        private readonly string _spHostUrl;

        public SharepointContextFactory(string spHostUrl)
        {
            _spHostUrl = spHostUrl;
        }

        public ClientContext GetClientContext()
        {
            return new ClientContext(_spHostUrl);
        }
    }
}
