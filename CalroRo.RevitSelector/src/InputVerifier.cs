/*
 * Checks that each example request in the examples folder survives a round trip through the
 * selector window's input controls. Each request is loaded into a new window, the window's inputs
 * are read back and serialized, and every request field must reappear unchanged. All work runs on
 * one STA thread, and a JSON summary is written under verification and returned.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text.Json; using CalroRo.RevitSelector;
public static class InputVerifier{
 /// <summary>
 /// Walks the original request recursively, so extra output properties are allowed. Each input
 /// property must exist, arrays must keep their length, and numbers may differ by at most 0.00001:
 /// 1.5 against 1.500004 passes, but against 1.5001 fails. Other values must match as text.
 /// </summary>
 static void Compare(JsonElement input,JsonElement output,string path){
  if(input.ValueKind==JsonValueKind.Object) foreach(var f in input.EnumerateObject()){ if(!output.TryGetProperty(f.Name,out var o)) throw new Exception("Lost input "+path+"."+f.Name); Compare(f.Value,o,path+"."+f.Name);}
  else if(input.ValueKind==JsonValueKind.Array){ if(input.GetArrayLength()!=output.GetArrayLength()) throw new Exception("Array changed at "+path);for(int i=0;i<input.GetArrayLength();i++)Compare(input[i],output[i],path+"["+i+"]");}
  else if(input.ValueKind==JsonValueKind.Number){ if(Math.Abs(input.GetDouble()-output.GetDouble())>.00001) throw new Exception("Number changed at "+path);}
  else if(input.ToString()!=output.ToString()) throw new Exception("Input changed at "+path+": "+input.ToString()+" -> "+output.ToString());
 }
 public static string Run(string root){
  Exception failure=null;string report=null;const System.Reflection.BindingFlags Private=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
  var worker=new System.Threading.Thread(()=>{try{var results=new List<object>();
   foreach(var path in Directory.GetFiles(Path.Combine(root,"examples"),"*-request.json")){using var document=JsonDocument.Parse(File.ReadAllText(path));
    var handler=new SelectorHandler(null); using var window=new SelectorWindow(handler,null,new Settings{api_url="https://input-fixture.example/gp/revit/api/v1"});
    // ReadInputs and Inputs are private instance methods, so they are reached through reflection
    // with the Instance and NonPublic flags.
    var read=typeof(SelectorWindow).GetMethod("ReadInputs",Private);var make=typeof(SelectorWindow).GetMethod("Inputs",Private);
    try{read.Invoke(window,new object[]{document.RootElement});}catch(Exception e){throw new Exception("Request input failed: "+Path.GetFileName(path),e);}
    using var written=JsonDocument.Parse(JsonSerializer.Serialize(make.Invoke(window,null)));
    Compare(document.RootElement,written.RootElement,"input");results.Add(new {file=Path.GetFileName(path),ok=true});}
   report=JsonSerializer.Serialize(new {ok=true,checked_examples=results.Count,limits="Unshown Windows Forms input controls, all supplied request fields round-tripped; no Revit model/API placement and no HTTP authority",examples=results},new JsonSerializerOptions{WriteIndented=true});
   File.WriteAllText(Path.Combine(root,"verification","input-test-report.json"),report);
  }catch(Exception e){failure=e;}});
  // Windows Forms controls need a single-threaded apartment. An exception caught inside the thread
  // is rethrown here after Join, so the caller sees it.
  worker.SetApartmentState(System.Threading.ApartmentState.STA);worker.Start();worker.Join(); if(failure!=null) throw new Exception("Input controls test failed",failure);return report;
 }
}
