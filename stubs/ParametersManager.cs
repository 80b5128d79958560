/*
 * Stand-in of the host: the parameter data model of the drive, kept in memory. A model holds
 * configurations (parameters with typed attributes, plus attributes of their own) and groups
 * (parameters and subgroups, found by id even when no parent holds them). An attribute keeps the
 * type of its first value: every change is converted to that type and raises ValueChanged.
 * Written for this project from the library's calls, not the host's own code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Valorizations.Attributes
{
    public delegate void IAttributeValueChangedHandler(object sender, IAttribute attribute);

    public interface IAttribute
    {
        event IAttributeValueChangedHandler ValueChanged;
        IParameter Parent { get; }
        string AsString();
        object AsObject();
        void ChangeFrom(object sender, object value);
    }

    public interface IExtendedAttribute : IAttribute
    {
        IAttribute GetProperty(string name);
        void ChangeFromString(object sender, string text);
    }

    public class DataAttribute : IExtendedAttribute
    {
        private object value;
        private readonly Dictionary<string, IAttribute> properties = new Dictionary<string, IAttribute>();

        public DataAttribute(IParameter parent, object value)
        {
            Parent = parent;
            this.value = value;
        }

        public event IAttributeValueChangedHandler ValueChanged;
        public IParameter Parent { get; private set; }

        public DataAttribute SetProperty(string name, object propertyValue)
        {
            properties[name] = new DataAttribute(Parent, propertyValue);
            return this;
        }

        public IAttribute GetProperty(string name)
        {
            IAttribute property;
            properties.TryGetValue(name, out property);
            return property;
        }

        public string AsString()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public object AsObject()
        {
            return value;
        }

        public void ChangeFrom(object sender, object newValue)
        {
            value = Convert.ChangeType(newValue, value.GetType(), CultureInfo.InvariantCulture);
            if (ValueChanged != null)
                ValueChanged(sender, this);
        }

        public void ChangeFromString(object sender, string text)
        {
            ChangeFrom(sender, text);
        }

        public override string ToString()
        {
            return AsString();
        }
    }
}

namespace ParametersManager.Valorizations.Parameters
{
    public interface IParameter
    {
        string Id { get; }
        IExtendedAttribute GetAttribute(string name);
    }

    public class Parameter : IParameter
    {
        private readonly Dictionary<string, DataAttribute> attributes = new Dictionary<string, DataAttribute>();

        public Parameter(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public DataAttribute Add(string name, object value)
        {
            return attributes[name] = new DataAttribute(this, value);
        }

        public IExtendedAttribute GetAttribute(string name)
        {
            DataAttribute attribute;
            attributes.TryGetValue(name, out attribute);
            return attribute;
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    public interface IConfiguration
    {
        IList<IParameter> GetParameters();
        IParameter GetParameter(string id);
        IAttribute GetAttribute(string name);
    }

    public class Configuration : IConfiguration
    {
        private readonly List<IParameter> parameters = new List<IParameter>();
        private readonly Dictionary<string, DataAttribute> attributes = new Dictionary<string, DataAttribute>();

        public Parameter Add(string id)
        {
            Parameter parameter = new Parameter(id);
            parameters.Add(parameter);
            return parameter;
        }

        public DataAttribute AddAttribute(string name, object value)
        {
            return attributes[name] = new DataAttribute(null, value);
        }

        public IList<IParameter> GetParameters()
        {
            return parameters;
        }

        public IParameter GetParameter(string id)
        {
            return parameters.Find(p => p.Id == id);
        }

        public IAttribute GetAttribute(string name)
        {
            DataAttribute attribute;
            attributes.TryGetValue(name, out attribute);
            return attribute;
        }
    }
}

namespace ParametersManager.Valorizations.Groups
{
    public interface IGroup
    {
        string Id { get; }
        IExtendedAttribute GetAttribute(string name);
        IList<IParameter> GetParameters();
        IList<IGroup> GetSubgroups();
        void AddSubGroup(IGroup group);
        void RemoveSubGroup(string id);
        void AddParameter(IParameter parameter, string name);
        void Clear();
    }

    public class Group : IGroup
    {
        private readonly Dictionary<string, DataAttribute> attributes = new Dictionary<string, DataAttribute>();
        private readonly List<IParameter> parameters = new List<IParameter>();
        private readonly List<IGroup> subgroups = new List<IGroup>();

        public Group(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public DataAttribute AddAttribute(string name, object value)
        {
            return attributes[name] = new DataAttribute(null, value);
        }

        public IExtendedAttribute GetAttribute(string name)
        {
            DataAttribute attribute;
            attributes.TryGetValue(name, out attribute);
            return attribute;
        }

        public IList<IParameter> GetParameters()
        {
            return parameters;
        }

        public IList<IGroup> GetSubgroups()
        {
            return subgroups;
        }

        public void AddSubGroup(IGroup group)
        {
            subgroups.Add(group);
        }

        public void RemoveSubGroup(string id)
        {
            subgroups.RemoveAll(g => g.Id == id);
        }

        public void AddParameter(IParameter parameter, string name)
        {
            parameters.Add(parameter);
        }

        public void Clear()
        {
            parameters.Clear();
            subgroups.Clear();
        }
    }
}

namespace ParametersManager.Valorizations.Model
{
    public interface IModel
    {
    }

    /// <summary>
    /// Every group made here stays known by id, whichever parent holds it or none.
    /// </summary>
    public class Model : IModel
    {
        private readonly Dictionary<string, Configuration> configurations = new Dictionary<string, Configuration>();
        private readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();

        public int SaveCount { get; set; }

        public Configuration AddConfiguration(string name)
        {
            return configurations[name] = new Configuration();
        }

        public Group AddGroup(string id, Group parent)
        {
            Group group = groups[id] = new Group(id);
            if (parent != null)
                parent.AddSubGroup(group);
            return group;
        }

        public IConfiguration GetConfiguration(string name)
        {
            Configuration configuration;
            configurations.TryGetValue(name, out configuration);
            return configuration;
        }

        public IGroup GetGroup(string id)
        {
            Group group;
            groups.TryGetValue(id, out group);
            return group;
        }
    }
}

namespace ParametersManager.Architecture
{
    public class ParametersManagerBrick : IBrick
    {
        private readonly Dictionary<string, IModel> models = new Dictionary<string, IModel>();

        public void AddModel(string id, IModel model)
        {
            models[id] = model;
        }

        public IModel GetModel(string id)
        {
            IModel model;
            models.TryGetValue(id, out model);
            return model;
        }
    }
}
