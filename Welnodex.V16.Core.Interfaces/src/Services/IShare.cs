/*
 * Declares an async share call that takes a title, message, file path and target path and reports
 * a bool.
 */
using Welnodex.V16.Core.Interfaces.Devices;
using System.Threading.Tasks;


namespace Welnodex.V16.Core.Interfaces.Services
{
    public interface IShare
    {    
        Task<bool> Show(string title, string message, string filePath, string targetPath);
    }
}
