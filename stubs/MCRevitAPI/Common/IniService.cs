// Stand-in for the Model Checker add-in's common services: reading settings files.
namespace ADSK.AIT.Common.API.Services
{
    public interface IIniService
    {
    }
}

namespace ADSK.AIT.Common.API.Services.Implementation
{
    public class IniService : IIniService
    {
    }
}
