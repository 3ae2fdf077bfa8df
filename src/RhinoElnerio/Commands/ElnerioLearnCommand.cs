/*
 * A Rhino command that lets the user list, add or clear stored lessons through a command-line
 * option prompt. It reads every lesson from LessonStore once to print the count, then branches on
 * the chosen option. Listing prints each lesson's fields, adding asks for the text and a category
 * before saving, and clearing deletes the lessons one by one by id.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoElnerio.AI;
using System.Collections.Generic;

namespace RhinoElnerio
{
    public class ElnerioLearnCommand : Command
    {
        public override string EnglishName => "ElnerioLearn";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var lessons = LessonStore.GetAll();
            RhinoApp.WriteLine($"[Rhino Elnerio] {lessons.Count} lessons stored.");

            var gopt = new GetOption();
            gopt.SetCommandPrompt("Lessons");
            int listOpt = gopt.AddOption("List");
            int addOpt = gopt.AddOption("Add");
            int clearOpt = gopt.AddOption("ClearAll");

            // Anything other than picking an option, such as pressing Escape, cancels the command.
            if (gopt.Get() != GetResult.Option)
                return Result.Cancel;

            var sel = gopt.OptionIndex();

            if (sel == listOpt)
            {
                if (lessons.Count == 0)
                {
                    RhinoApp.WriteLine("  No lessons yet. Correct the AI and it will learn!");
                    return Result.Success;
                }
                foreach (var l in lessons)
                {
                    var cat = l.Category.ToUpperInvariant();
                    // A null Tags array makes the length check evaluate to false, so no tag suffix
                    // is printed for null or empty tags.
                    var tagStr = l.Tags?.Length > 0 ? " [" + string.Join(", ", l.Tags) + "]" : "";
                    RhinoApp.WriteLine($"  [{l.Id}] {cat}: {l.Content}{tagStr} (used {l.UsedCount}x)");
                }
                return Result.Success;
            }
            else if (sel == addOpt)
            {
                var gstr = new GetString();
                gstr.SetCommandPrompt("Lesson (e.g. 'always extend cutters 1mm past target')");
                if (gstr.Get() != GetResult.String) return Result.Cancel;
                var content = gstr.StringResult();

                var gcat = new GetOption();
                gcat.SetCommandPrompt("Category");
                gcat.AddOption("Correction");
                gcat.AddOption("Tip");
                gcat.AddOption("Preference");
                gcat.AddOption("Pattern");
                // If the category prompt is skipped or cancelled, the lesson is still saved as
                // "tip"; a chosen option is lowercased, so "Preference" becomes "preference".
                var cat = gcat.Get() == GetResult.Option ? gcat.Option().EnglishName.ToLowerInvariant() : "tip";

                LessonStore.Save(cat, "", content);
                RhinoApp.WriteLine("[Rhino Elnerio] Lesson saved!");
                return Result.Success;
            }
            else if (sel == clearOpt)
            {
                // Reads the store again instead of reusing the earlier list.
                foreach (var l in LessonStore.GetAll())
                    LessonStore.Delete(l.Id);
                RhinoApp.WriteLine("[Rhino Elnerio] All lessons cleared.");
                return Result.Success;
            }
            // Reached only when the option index matches none of the three options.
            return Result.Success;
        }
    }
}
