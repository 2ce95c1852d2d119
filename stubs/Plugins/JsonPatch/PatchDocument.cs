// Stand-in for the JSON Patch library the game used (PatchDocument.Parse / ApplyTo(JToken)): a thin
// wrapper over the Microsoft.AspNetCore.JsonPatch package, which applies RFC 6902 operations (add,
// remove, replace, move, copy, test; JSON Pointer paths with ~0/~1 escapes and "-" to append) to a
// Newtonsoft JObject. The patch is applied in place, and only if all of it applies: it is tried on a
// copy first, so a failing operation (a failed test, a missing path) throws and leaves the token as
// it was.
using Microsoft.AspNetCore.JsonPatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class PatchDocument
{
    readonly JsonPatchDocument document;

    PatchDocument(JsonPatchDocument document)
    {
        this.document = document;
    }

    /// <summary>A patch from its JSON text: an array of operations such as {"op": "replace", "path": "/a/0", "value": 1}.</summary>
    public static PatchDocument Parse(string jsonArrayText)
    {
        return new PatchDocument(JsonConvert.DeserializeObject<JsonPatchDocument>(jsonArrayText));
    }

    /// <summary>Applies every operation to the object token, in place; throws JsonPatchException if one fails.</summary>
    public void ApplyTo(JToken target)
    {
        document.ApplyTo(target.DeepClone());
        document.ApplyTo(target);
    }
}
