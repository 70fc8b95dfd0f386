/*
 * Two plain data holders: a job's name, success flag and response, and an action name.
 */
namespace ATMain.Controllers
{
    public class CloudConnectJobResult
    {
        public string jobName { get; set; }
        public bool jobStatus { get; set; }
        public object jobResponse { get; set; }
    }

    public class CloudConnectAction
    {
        public string action { get; set; }
    }
}
