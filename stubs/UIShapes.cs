// Stand-in for the outside UI-shapes plug-in (Scripts.Core.Tools.UIShapes): the two Graphics the scripts use,
// holding the shape that Unity would draw. Nothing is drawn here.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Scripts.Core.Tools.UIShapes {
    public class UILine : Graphic {
        public List<Vector2> Positions = new List<Vector2>();
    }

    public class UICircleBorder : Graphic {
        public int Sides;
    }
}
