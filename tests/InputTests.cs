/*
 * Tests how the mouse wheel moves the terminal's grid, the recipe list and a plain scroll view,
 * and that focus in the terminal's text fields blocks game input until focus, the screen or the
 * whole inventory GUI goes away. Offset turns a ScrollRect's normalized position into a distance
 * from the top. Wheel sends wheel ticks at an object and reads that distance back, so each
 * assertion checks where the view ends up, not how far one call moved it.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace StorageTerminal.Tests
{
    // J15 and J16: the mouse wheel and the keyboard while a terminal is open.
    public class InputTests : GameTest
    {
        // How far the content has moved down from its top, in units.
        private static float Offset(ScrollRect scroll)
            => (1f - scroll.verticalNormalizedPosition) * (scroll.content.rect.height - scroll.viewport.rect.height);

        /// <summary>
        /// Returns the offset of the nearest ScrollRect at or above the object, so repeated calls
        /// build on each other; negative ticks move the content down, as the asserts below show.
        /// </summary>
        private static float Wheel(GameObject over, float ticks)
        {
            EventSystem.current.Scroll(over, ticks);
            return Offset(over.GetComponentInParent<ScrollRect>());
        }

        /// <summary>
        /// One tick moves the grid by one 70-unit row, and the offset stops at both ends of the
        /// content.
        /// </summary>
        [Fact]
        public void WheelMovesTheTerminalsViewsByWholeRows()
        {
            var terminal = Terminal();
            Linked(3f);
            Linked(-3f);
            Linked(5f);
            Open(terminal);

            // 72 free slots make 9 rows of 70 in a view 4 rows high.
            var cell = ContainerGrid.m_elements[0].m_go;
            // Nine rows in a view four rows high give a largest offset of (9 - 4) × 70 = 350.
            Assert.Equal(70f, Wheel(cell, -1f), 3);
            Assert.Equal(280f, Wheel(cell, -3f), 3);
            // Three more ticks would reach 490, but the offset stops at 350.
            Assert.Equal(350f, Wheel(cell, -3f), 3);
            Assert.Equal(280f, Wheel(cell, 1f), 3);
            // Nine ticks up would go far above the top, and the offset stops at 0.
            Assert.Equal(0f, Wheel(cell, 9f), 3);

            // The first Button under the front GUI is a recipe row, and one tick moves that list
            // 30 rather than 70, so the step follows the view under the pointer.
            var row = GUIManager.CustomGUIFront.GetComponentInChildren<Button>().gameObject;
            Assert.Equal(30f, Wheel(row, -1f), 3);

            var plain = GUIManager.Instance.CreateScrollView(GUIManager.CustomGUIFront.transform, false, true, 8f, 5f, default, Color.clear, 300f, 200f)
                .GetComponent<ScrollRect>();
            plain.content.sizeDelta = new Vector2(0f, 800f);
            // An 800-high content in a 200-high view moves only 6 per tick, so this view does not
            // move in row steps.
            Assert.Equal(6f, Wheel(plain.content.gameObject, -1f), 3);
        }

        /// <summary>
        /// Each kind of focus change must clear the block; a frame passes before reading the flag
        /// after focus changes.
        /// </summary>
        [Fact]
        public void FocusInTheTerminalsFieldsBlocksGameInput()
        {
            var terminal = Terminal();
            var chest = Build("piece_chest", 3f);
            Open(terminal);
            var search = Control<InputField>("Search...");

            search.ActivateInputField();
            Frame();
            Assert.True(GUIManager.InputBlocked);
            search.DeactivateInputField();
            Frame();
            Assert.False(GUIManager.InputBlocked);

            // The recipe search field blocks input too, and opening an ordinary chest clears the
            // block without waiting for a frame.
            Control<InputField>("Search recipe...").ActivateInputField();
            Frame();
            Assert.True(GUIManager.InputBlocked);
            Open(chest);
            Assert.False(GUIManager.InputBlocked);

            Open(terminal);
            // The field fetched at the start is used again, so the test relies on the terminal
            // keeping the same controls when it is closed and reopened.
            search.ActivateInputField();
            Frame();
            Assert.True(GUIManager.InputBlocked);
            InventoryGui.instance.Hide();
            Assert.False(GUIManager.InputBlocked);

            // The screen is built anew, as after a logout, while the search holds the block.
            Open(terminal);
            search.ActivateInputField();
            Frame();
            Assert.True(GUIManager.InputBlocked);
            // The block is held while the GUI object it came from is destroyed and recreated, and
            // it must not stay on after the next frame.
            Object.Destroy(InventoryGui.instance.gameObject);
            InventoryGui.Create();
            Frame();
            Assert.False(GUIManager.InputBlocked);
        }
    }
}
