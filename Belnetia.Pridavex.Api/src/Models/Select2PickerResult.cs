/*
 * Id and text pairs for a picker, one variant adding a type, each wrapped in a ResultInfo under
 * NameList; AgentPickerResult lists the plain pairs under Data without the ResultInfo base.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class Select2Picker
    {
        public string id { get; set; }
        public string text { get; set; }
    }
    public class Select2PickerResult : ResultInfo
    {
        
        public IList<Select2Picker> NameList{ get; set; }
    }

    public class Select2PickerWithType
    {
        public string id { get; set; }
        public string text { get; set; }
        public string type { get; set; }
    }
    public class Select2PickerWithTypeResult : ResultInfo
    {

        public IList<Select2PickerWithType> NameList { get; set; }
    }


    public class AgentPickerResult
    {
        public IList<Select2Picker> Data { get; set; }

    }

}
