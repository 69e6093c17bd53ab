/*
 * Builds and formats recipe JSON with Newtonsoft.Json. CreateRecipe fills a new header, then asks
 * GetAllUnits for one instance of each unit type that the chamber and recipe type call for, and
 * puts them all into a single step before serializing. GetAllUnits turns each enum member name
 * into the class Venus_Core.<name> by reflection, so those enum names and class names must stay in
 * step. ConvertJsonString re-indents any JSON text for display.
 */
using Torrozo.Core.RT.Log;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;

namespace Venus_Core
{
    public class RecipeUnity
    {
		 
		/// <summary>
		/// Parses the text into a generic JSON object, then writes it back with four-space
		/// indentation; for example, {"a":1} comes back on three lines with "a" indented four
		/// spaces. Malformed JSON makes Deserialize throw.
		/// </summary>
		public static string ConvertJsonString(string str)
		{
            JsonSerializer serializer = new JsonSerializer();
            //实例化JsonTextReader对象，需要实例化StringReader对象当作构造函数的参数，因为JsonTextReader不知道怎么读取字符串
            JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(str));
            //把JsonTextReader对象转换为Json对象
            object obj = serializer.Deserialize(reader);
            // Deserialize gives null for empty input or a literal null, and in that case the input
            // text is returned unchanged.
            if (obj != null)
            {
                System.IO.StringWriter sw = new System.IO.StringWriter();//文本
                JsonTextWriter writer = new JsonTextWriter(sw)
                {
                    //设置为固定格式 用json.net工具类进行格式化
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    IndentChar = ' ',
                    Indentation = 4
                };

                serializer.Serialize(writer, obj);//把json对象序列化为字符串
                return sw.ToString();

            }
            else
            {
                return str;
            }
        }

        public static string RecipeToString(Recipe recipe)
		{
            return JsonConvert.SerializeObject(recipe);
		}

        /// <summary>
        /// Header times come from the local clock in the current culture's default format, so the
        /// same moment reads differently on machines with other culture settings. The wafersize
        /// value matters only for VenusDE.
        /// </summary>
        public static string CreateRecipe(JetChamber currentChamber, RecipeType recipeType, string recipeName, string userName, int wafersize = 0)
        {
            Recipe recipe = new Recipe
            {
                Header = new RecipeHead()
            };
            recipe.Header.CreateTime = DateTime.Now.ToString();
            recipe.Header.EditTime = DateTime.Now.ToString();
            recipe.Header.Type = recipeType;
            recipe.Header.ChamberType = currentChamber;
            recipe.Header.Name = recipeName;
            recipe.Header.LastModifiedBy = userName;
            recipe.Steps = new ObservableCollection<RecipeStep>();

            // The new recipe starts with exactly one step, and that step holds the chamber's full
            // unit list.
            var step = new RecipeStep();
            step.LstUnit = GetAllUnits(currentChamber, recipeType, wafersize);
            recipe.Steps.Add(step); 

            string jsonstring = JsonConvert.SerializeObject(recipe);
            return jsonstring;
        }

        /// <summary>
        /// Chambers without a case fall through the switch, so they get an empty collection. JetPM1
        /// shares Kepler2300's list, JetPM2 shares Kepler2200A's, and JetPM3 shares Kepler2200B's.
        /// Only the Kepler2300 branch treats Clean recipes differently.
        /// </summary>
        public static ObservableCollection<object> GetAllUnits(JetChamber jetChamber, RecipeType recipeType, int waferSize = 0)
		{
            ObservableCollection<object> units = new ObservableCollection<object>();
            switch (jetChamber)
			{
				case JetChamber.JetPM1:
				case JetChamber.Kepler2300:
                    if (recipeType == RecipeType.Clean)
                    {
                        var kunits = Enum.GetValues(typeof(Venus_Core.Kepler2300CleanRecipeUints));
                        foreach (var x in kunits)
                        {
                            // Type.GetType with a bare namespace-qualified name searches only the
                            // calling assembly and the core library, so each unit class must be
                            // found there. If no type matches, GetType returns null and
                            // CreateInstance throws.
                            object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
                            // The as cast yields null for a class that does not derive from
                            // ProcessUnitBase, and that null is added to the list as an entry.
                            units.Add(obj as ProcessUnitBase);
                        }
                    }
                    else
                    {
                        var kunits = Enum.GetValues(typeof(Venus_Core.Kepler2300Uints));
                        foreach (var x in kunits)
                        {
                            object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
                            units.Add(obj as ProcessUnitBase);
                        }
                    }
                    
				break;
				case JetChamber.JetPM2:
				case JetChamber.Kepler2200A:
					var kunitsa = Enum.GetValues(typeof(Venus_Core.Kepler2200AUnits));
					foreach (var x in kunitsa)
					{
						object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
						units.Add(obj as ProcessUnitBase);
					}
				break;
				case JetChamber.JetPM3:
				case JetChamber.Kepler2200B:
					var kunitsb = Enum.GetValues(typeof(Venus_Core.Kepler2200BUnits));
					foreach (var x in kunitsb)
					{
						object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
						units.Add(obj as ProcessUnitBase);
					}
				break;
				case JetChamber.VenusSE:
					var vsunits = Enum.GetValues(typeof(Venus_Core.VenusSEUnits));
					foreach (var x in vsunits)
					{
						object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
						units.Add(obj as ProcessUnitBase);
					}
				break;
				case JetChamber.VenusDE:
                    // Only a waferSize of exactly 8 selects the 8-inch list; 0 (the default) or
                    // any other value gets the standard VenusDE list.
                    if (waferSize == 8)
                    {
                        var vdunits8 = Enum.GetValues(typeof(Venus_Core.VenusDE8InchUnits));
                        foreach (var x in vdunits8)
                        {
                            object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
                            units.Add(obj as ProcessUnitBase);
                        }
                    }
                    else
                    {
                        var vdunits = Enum.GetValues(typeof(Venus_Core.VenusDEUnits));
                        foreach (var x in vdunits)
                        {
                            object obj = Activator.CreateInstance(Type.GetType("Venus_Core." + x.ToString()));
                            units.Add(obj as ProcessUnitBase);
                        }
                    }
                    
				break;
			}
            return units;
        }
    }
}
