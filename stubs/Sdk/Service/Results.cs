// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Service.Actions.Lookup
{
    public class LookupValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LookupValuesResult
    {
        public LookupValuesResult(StatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }

        public LookupValuesResult(StatusCodes status, IEnumerable<LookupValue> values)
        {
            Status = status;
            Values = values?.ToList() ?? new List<LookupValue>();
        }

        public StatusCodes Status { get; }
        public string Message { get; }
        public IList<LookupValue> Values { get; } = new List<LookupValue>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Search
{
    public enum FilterOperators { Equal = 0, EqualTo = Equal, Contains, StartsWith, BeginWith = StartsWith, EndsWith }

    public enum NodePropertyTypes { Text = 0, String = Text, Value = Text, Number }

    public class SearchField
    {
        public SearchField(string id, string name, FilterOperators[] operators)
        {
            Id = id;
            Name = name;
            Operators = operators ?? new FilterOperators[0];
        }

        public string Id { get; }
        public string Name { get; }
        public FilterOperators[] Operators { get; }
    }

    /// <summary>A kind of search the client can offer, with the fields it filters on.</summary>
    public class SearchType
    {
        public enum Inputs { FilterByTextField, FilterByListField }

        public SearchType(string id, string name) : this(id, name, (string)null)
        {
        }

        public SearchType(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public SearchType(string id, Inputs input, string label) : this(id, input, label, true)
        {
        }

        public SearchType(string id, Inputs input, string label, bool visible)
        {
            Id = id;
            Name = label;
            Input = input;
            Visible = visible;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public Inputs Input { get; }
        public bool Visible { get; } = true;
        public IList<SearchField> Fields { get; } = new List<SearchField>();
    }

    public class GetSearchTypesResult
    {
        public GetSearchTypesResult(StatusCodes status)
        {
            Status = status;
        }

        public GetSearchTypesResult(StatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }

        public GetSearchTypesResult(StatusCodes status, IEnumerable<SearchType> search_types)
        {
            Status = status;
            SearchTypes = search_types?.ToList() ?? new List<SearchType>();
        }

        public StatusCodes Status { get; }
        public string Message { get; }
        public IList<SearchType> SearchTypes { get; } = new List<SearchType>();
    }

    public class SearchFilter
    {
        public string FieldId { get; set; }
        public FilterOperators Operator { get; set; }
        public string Value { get; set; }
    }

    public class SearchQuery
    {
        public string TypeId { get; set; }
        public List<SearchFilter> Filters { get; } = new List<SearchFilter>();
    }

    public class NodeProperty
    {
        public NodeProperty(string id, string name) : this(id, name, NodePropertyTypes.Text)
        {
        }

        public NodeProperty(string id, string name, NodePropertyTypes type)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        public string Id { get; }
        public string Name { get; }
        public NodePropertyTypes Type { get; }
    }

    public class SearchNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsContainer { get; set; }
        public bool HasChildren { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class SearchNodesResult
    {
        public SearchNodesResult(StatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }

        public SearchNodesResult(StatusCodes status, List<NodeProperty> properties, IEnumerable<SearchNode> nodes)
        {
            Status = status;
            Properties = properties ?? new List<NodeProperty>();
            Nodes = nodes?.ToList() ?? new List<SearchNode>();
        }

        public StatusCodes Status { get; }
        public string Message { get; }
        public List<NodeProperty> Properties { get; } = new List<NodeProperty>();
        public List<SearchNode> Nodes { get; } = new List<SearchNode>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Download
{
    /// <summary>A document's content; the receiver owns (and disposes) ContentStream.</summary>
    public class GetContentStreamResult
    {
        public GetContentStreamResult() : this(StatusCodes.Ok, null)
        {
        }

        public GetContentStreamResult(StatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }

        public StatusCodes Status { get; set; }
        public string Message { get; set; }
        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public Stream ContentStream { get; set; }
    }
}
