/*
 * Stand-in of the host: the kernel that the device-configuration host hands to the library, with
 * the elements it provides by path and the services manager that takes the library's events.
 * An in-memory replacement written for this project, not the host's own code.
 */
using System.Collections.Generic;

namespace ArchitectureLayer.Architecture
{
    public interface IBrick
    {
    }

    public interface IServicesManager
    {
        void NotifyEvent(string eventName, string data);
    }

    public interface IKernel
    {
        string DomainId { get; }
        ElementsProvider ElementsProvider { get; }
        IServicesManager ServicesManager { get; }
    }

    public class ElementsProvider
    {
        private readonly Dictionary<string, object> elements = new Dictionary<string, object>();

        public void Register(string path, object element)
        {
            elements[path] = element;
        }

        public object GetElement(string path)
        {
            object element;
            elements.TryGetValue(path, out element);
            return element;
        }
    }

    /// <summary>
    /// Keeps every event in the order it came, so a caller can read what the library notified.
    /// </summary>
    public class ServicesManager : IServicesManager
    {
        public List<KeyValuePair<string, string>> Events { get; } = new List<KeyValuePair<string, string>>();

        public void NotifyEvent(string eventName, string data)
        {
            Events.Add(new KeyValuePair<string, string>(eventName, data));
        }
    }

    public class Kernel : IKernel
    {
        public Kernel(string domainId)
        {
            DomainId = domainId;
            ElementsProvider = new ElementsProvider();
            ServicesManager = new ServicesManager();
        }

        public string DomainId { get; private set; }
        public ElementsProvider ElementsProvider { get; private set; }
        public IServicesManager ServicesManager { get; private set; }
    }
}
