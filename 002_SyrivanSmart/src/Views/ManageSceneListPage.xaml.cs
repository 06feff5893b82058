using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;

namespace Syrivan.Smart.Views
{
    /// <summary>
    /// 시나리오 목록 페이지
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageSceneListPage : ContentPage
    {
        #region property
        /// <summary>
        /// 뷰 모델
        /// </summary>
        public ManageSceneListViewModel ViewModel => this.BindingContext as ManageSceneListViewModel;

        /// <summary>
        /// 시나리오 목록 뷰에 대한 스크롤 오프셋 인덱스
        /// </summary>
        private int sceneListViewScrollLineIndex;

        /// <summary>
        /// 스케줄 목록 뷰에 대한 스크롤 오프셋 인덱스
        /// </summary>
        private int scheduleListViewScrollLineIndex;

        /// <summary>
        /// 추가 버튼 탭 싱글 탭 강제자
        /// </summary>
        SingleTapEnforcer addSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// 시나리오 목록 항목 싱글 탭 강제자
        /// </summary>
        SingleTapEnforcer sceneListItemSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// 스케줄 목록 항목 싱글 탭 강제자
        /// </summary>
        SingleTapEnforcer scheduleListItemSingleTap = new SingleTapEnforcer();
        #endregion

        #region constructor
        /// <summary>
        /// 생성자
        /// </summary>
        public ManageSceneListPage()
        {
            // The view model is created by the XAML, so ViewModel is not null once this returns,
            // and the item source events are wired to this page.
            InitializeComponent();
        }
        #endregion

        #region life cycle method
        /// <summary>
        /// 화면 표시 될 때 발생하는 이벤트 핸들러
        /// </summary>
        protected override void OnAppearing()
        {
            // The view model is told the page is showing each time it appears, including on return
            // from a pushed page.
            base.OnAppearing();
            // 표시
            this.ViewModel.OnAppearing();
        }
        #endregion

        #region event handler
        /// <summary>
        /// 목록 아이템 소스 변경 핸들러
        /// </summary>
        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Runs before the view model swaps its item sources, so the current top row of each
            // list can be restored once the new rows are built; otherwise replacing the source
            // leaves the list at a different scroll position.
            this.sceneListViewScrollLineIndex = this.SceneListView.GetVisualContainer().ScrollRows.ScrollLineIndex;
            this.scheduleListViewScrollLineIndex = this.ScheduleListView.GetVisualContainer().ScrollRows.ScrollLineIndex;
        }

        /// <summary>
        /// 목록 아이템 소스 변경 됨 핸들러
        /// </summary>
        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // Rows are built asynchronously after the source changes, so the lists stay hidden
            // until no descendant has been added for 250 ms. Example: a descendant added at 0, 100
            // and 180 ms keeps the loop running until about 430 ms.
            var lastDescendantAdded = DateTime.Now;
            EventHandler<ElementEventArgs> onDescendantAdded = (_sender, _e) => { lastDescendantAdded = DateTime.Now; };
            try
            {
                // 시각적 요소 목록 숨김 처리
                this.SceneListView.IsVisible = false;
                // The same handler is attached to both lists, so a row added to either one
                // restarts the shared 250 ms quiet period.
                this.SceneListView.DescendantAdded += onDescendantAdded;
                this.ScheduleListView.IsVisible = false;
                this.ScheduleListView.DescendantAdded += onDescendantAdded;

                // 생성 차일드 요소 생성 완료 될 때 까지 반복
                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                {
                    // Yields back to the UI thread on each pass so that layout can keep adding
                    // rows while this handler waits.
                    await Task.Yield();
                }

                // 스크롤 오프셋 초기화
                this.SceneListView.LayoutManager.ScrollToRowIndex(this.sceneListViewScrollLineIndex, true);
                // The restore runs only after the quiet period, so the stored index refers to rows
                // that already exist. A row index past the end of a shorter list is passed on
                // unchanged.
                this.ScheduleListView.LayoutManager.ScrollToRowIndex(this.scheduleListViewScrollLineIndex, true);
            }
            finally
            {
                // 시각적 요소 목록 나타냄 처리
                this.SceneListView.DescendantAdded -= onDescendantAdded;
                // In the finally block the handlers are detached and both lists are shown again
                // even if scrolling throws, so a failure never leaves the page blank.
                this.SceneListView.IsVisible = true;
                this.ScheduleListView.DescendantAdded -= onDescendantAdded;
                this.ScheduleListView.IsVisible = true;
            }
        }

        /// <summary>
        /// 추가 버튼 탭 핸들러
        /// </summary>
        private async void TbAdd_Clicked(object sender, EventArgs e)
        {
            // 싱글 탭 처리
            if (!this.addSingleTap.TryEnter())
            {
                // A second tap while a push is still in progress is ignored, so the same page is
                // never pushed twice.
                return;
            }

            // 페이지 이동
            await this.Navigation.PushAsync(new ManageSceneAddPage());

            // 싱글 탭 처리
            this.addSingleTap.Leave();
        }

        /// <summary>
        /// 시나리오 목록 항목 탭 핸들러
        /// </summary>
        private async void SceneListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // 싱글 탭 강제
            if (!this.sceneListItemSingleTap.TryEnter())
            {
                // Only one scene tap is handled at a time; every path below must call Leave or
                // later taps are ignored for good.
                return;
            }

            // 항목 유형 확인
            if (e.ItemType != ItemType.Record)
            {
                // Taps on group headers and other non-record rows release the gate without
                // navigating.
                this.sceneListItemSingleTap.Leave();
                return;
            }

            // 아이템
            var sceneItemModel = e.ItemData as ManageSceneListItemViewModel;

            // 페이지 이동
            var page = new ManageSceneConfigurePage();
            // A failed cast leaves sceneItemModel null, and this line then throws before Leave
            // runs, which keeps the gate closed.
            page.ViewModel.DbModel = sceneItemModel.sceneDbModel;
            await this.Navigation.PushAsync(page);

            // 싱글 탭 처리
            this.sceneListItemSingleTap.Leave();
        }

        /// <summary>
        /// 시나리오 목록 아이템 스와이프 종료 핸들러
        /// </summary>
        private async void SceneListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // 스와이프 오프셋 초기화
            e.SwipeOffset = 0.0;

            // 스와이프 방향 확인
            if (e.SwipeDirection == Syncfusion.ListView.XForms.SwipeDirection.Left)
            {
                // 시나리오 항목
                var scene = e.ItemData as ManageSceneListItemViewModel;

                // 선택
                string action = await this.DisplayActionSheet(
                    Localization.Translator.GetString("ActionTitleSceneAction"),
                    Localization.Translator.GetString("ButtonCancel"),
                    null,
                    new List<string>
                    {
                        Localization.Translator.GetString("ButtonInformation"),
                        Localization.Translator.GetString("ButtonConfigure"),
                        Localization.Translator.GetString("ButtonEdit"),
                        Localization.Translator.GetString("ButtonDelete")
                    }.Where(x => x != null).ToArray());
                // The choice is matched by its translated text, so each label must be unique in
                // the current language, or an earlier branch takes the choice. Cancel and a
                // dismissed sheet match no branch.
                if (action == Localization.Translator.GetString("ButtonInformation"))
                {
                    // 시나리오 정보 명령
                    this.ViewModel.SceneInformationCommand.Execute(scene);
                }
                else if (action == Localization.Translator.GetString("ButtonConfigure"))
                {
                    // 시나리오 설정 페이지
                    var page = new ManageSceneConfigurePage();
                    // Swipe actions use no single-tap gate, so repeated swipes can push more than
                    // one page.
                    page.ViewModel.DbModel = scene.sceneDbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonEdit"))
                {
                    // 시나리오 편집 페이지
                    var page = new ManageSceneEditPage();
                    // Edit opens a different page from Configure, although both receive the same
                    // database model.
                    page.ViewModel.DbModel = scene.sceneDbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonDelete"))
                {
                    // 시나리오 삭제 명령
                    this.ViewModel.SceneDeleteCommand.Execute(scene);
                }
            }
        }

        /// <summary>
        /// 스케줄 목록 항목 탭 핸들러
        /// </summary>
        private async void ScheduleListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // 싱글 탭 강제
            if (!this.scheduleListItemSingleTap.TryEnter())
            {
                // Only one schedule tap is handled at a time; Leave must be reached on every path.
                return;
            }

            // 항목 유형 확인
            if (e.ItemType != ItemType.Record)
            {
                // Taps on group headers and other non-record rows release the gate without
                // navigating.
                this.scheduleListItemSingleTap.Leave();
                return;
            }

            // 아이템
            var scheduleItemModel = e.ItemData as ManageScheduleListItemViewModel;

            // 페이지 이동
            var page = new ManageScheduleConfigurePage();
            // A failed cast leaves scheduleItemModel null, and this line then throws before Leave
            // runs, which keeps the gate closed.
            page.ViewModel.DbModel = scheduleItemModel.scheduleDbModel;
            await this.Navigation.PushAsync(page);

            // 싱글 탭 처리
            this.scheduleListItemSingleTap.Leave();
        }

        /// <summary>
        /// 스케줄 목록 아이템 스와이프 종료 핸들러
        /// </summary>
        private async void ScheduleListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // 스와이프 오프셋 초기화
            e.SwipeOffset = 0.0;

            // 스와이프 방향 확인
            if (e.SwipeDirection == Syncfusion.ListView.XForms.SwipeDirection.Left)
            {
                // 스케줄 항목
                var schedule = e.ItemData as ManageScheduleListItemViewModel;

                // 선택
                string action = await this.DisplayActionSheet(
                    Localization.Translator.GetString("ActionTitleScheduleAction"),
                    Localization.Translator.GetString("ButtonCancel"),
                    null,
                    new List<string>
                    {
                        Localization.Translator.GetString("ButtonInformation"),
                        Localization.Translator.GetString("ButtonConfigure"),
                        Localization.Translator.GetString("ButtonEdit"),
                        Localization.Translator.GetString("ButtonDelete")
                    }.Where(x => x != null).ToArray());
                // Labels are matched by translated text, the same as in the scene menu; Cancel and
                // a dismissed sheet do nothing.
                if (action == Localization.Translator.GetString("ButtonInformation"))
                {
                    // 스케줄 정보 명령
                    this.ViewModel.ScheduleInformationCommand.Execute(schedule);
                }
                else if (action == Localization.Translator.GetString("ButtonConfigure"))
                {
                    // 스케줄 설정 페이지
                    var page = new ManageScheduleConfigurePage();
                    // The configure page gets the schedule's database model before it is pushed,
                    // so it is set when the page first appears.
                    page.ViewModel.DbModel = schedule.scheduleDbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonEdit"))
                {
                    // 스케줄 편집 페이지
                    var page = new ManageScheduleEditPage();
                    // The edit page gets the same database model as the configure page.
                    page.ViewModel.DbModel = schedule.scheduleDbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonDelete"))
                {
                    // 스케줄 삭제 명령
                    this.ViewModel.ScheduleDeleteCommand.Execute(schedule);
                }
            }
        }
        #endregion
    }
}
