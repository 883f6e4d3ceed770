/*
 * Picks the web.config editor for a pipeline mode: Integrated gets IntegratedWebApplication, every
 * other mode ClassicWebApplication.
 */
namespace DalroFen.Utils.CPServer
{
    public class CPWebApplicationFactory
    {
        public static CPWebApplicationBase CreateWebApplication(PipelineMode pipelineMode)
        {
            if (pipelineMode == PipelineMode.Integrated)
            {
                return new IntegratedWebApplication();
            }
            return new ClassicWebApplication();
        }
    }
}
