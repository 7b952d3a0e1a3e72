-- Sample rows of the nvsite database: news columns and their tree, news, and the home page's controls.

INSERT INTO tbnewscolumn (ID, ParentID, Title, Enable, OrderID) VALUES
(1, 0, 'Company news', b'1', 0),
(2, 0, 'Industry news', b'1', 0),
(3, 1, 'Events', b'1', 0);

INSERT INTO tbtree (id, parentid, level, sid, pre, pre2, tbname) VALUES
(1, 0, 0, '0001', '', '', 'tbnewscolumn'),
(2, 0, 0, '0002', '', '', 'tbnewscolumn'),
(3, 1, 1, '0001,0003', '', '└', 'tbnewscolumn');

INSERT INTO tbnews (ID, Title, SID, ColumnID, PageURL, ShortDesc, Enable, OrderID, InputTime, ShowTime) VALUES
(1, 'News 1', '0001', 1, '/news/1.html', 'Short description 1', b'1', 0, '2024-01-01 09:00:00', '2024-01-01 09:00:00'),
(2, 'News 2', '0002', 2, '/news/2.html', 'Short description 2', b'1', 0, '2024-01-02 09:00:00', '2024-01-02 09:00:00'),
(3, 'News 3', '0001', 1, '/news/3.html', 'Short description 3', b'1', 0, '2024-01-03 09:00:00', '2024-01-03 09:00:00'),
(4, 'News 4', '0002', 2, '/news/4.html', 'Short description 4', b'1', 0, '2024-01-04 09:00:00', '2024-01-04 09:00:00'),
(5, 'News 5', '0001', 1, '/news/5.html', 'Short description 5', b'1', 0, '2024-01-05 09:00:00', '2024-01-05 09:00:00'),
(6, 'News 6', '0002', 2, '/news/6.html', 'Short description 6', b'1', 0, '2024-01-06 09:00:00', '2024-01-06 09:00:00'),
(7, 'News 7', '0001', 1, '/news/7.html', 'Short description 7', b'1', 0, '2024-01-07 09:00:00', '2024-01-07 09:00:00'),
(8, 'News 8', '0002', 2, '/news/8.html', 'Short description 8', b'1', 0, '2024-01-08 09:00:00', '2024-01-08 09:00:00'),
(9, 'News 9', '0001', 1, '/news/9.html', 'Short description 9', b'1', 0, '2024-01-09 09:00:00', '2024-01-09 09:00:00'),
(10, 'News 10', '0002', 2, '/news/10.html', 'Short description 10', b'1', 0, '2024-01-10 09:00:00', '2024-01-10 09:00:00'),
(11, 'News 11', '0001', 1, '/news/11.html', 'Short description 11', b'1', 0, '2024-01-11 09:00:00', '2024-01-11 09:00:00'),
(12, 'News 12', '0002', 2, '/news/12.html', 'Short description 12', b'1', 0, '2024-01-12 09:00:00', '2024-01-12 09:00:00'),
(13, 'News 13', '0001', 1, '/news/13.html', 'Short description 13', b'1', 0, '2024-01-13 09:00:00', '2024-01-13 09:00:00'),
(14, 'News 14', '0002', 2, '/news/14.html', 'Short description 14', b'1', 0, '2024-01-14 09:00:00', '2024-01-14 09:00:00'),
(15, 'News 15', '0001', 1, '/news/15.html', 'Short description 15', b'1', 0, '2024-01-15 09:00:00', '2024-01-15 09:00:00'),
(16, 'News 16', '0002', 2, '/news/16.html', 'Short description 16', b'1', 0, '2024-01-16 09:00:00', '2024-01-16 09:00:00'),
(17, 'News 17', '0001', 1, '/news/17.html', 'Short description 17', b'1', 0, '2024-01-17 09:00:00', '2024-01-17 09:00:00'),
(18, 'News 18', '0002', 2, '/news/18.html', 'Short description 18', b'1', 0, '2024-01-18 09:00:00', '2024-01-18 09:00:00'),
(19, 'News 19', '0001', 1, '/news/19.html', 'Short description 19', b'1', 0, '2024-01-19 09:00:00', '2024-01-19 09:00:00'),
(20, 'News 20', '0002', 2, '/news/20.html', 'Short description 20', b'1', 0, '2024-01-20 09:00:00', '2024-01-20 09:00:00'),
(21, 'News 21', '0001', 1, '/news/21.html', 'Short description 21', b'1', 0, '2024-01-21 09:00:00', '2024-01-21 09:00:00'),
(22, 'News 22', '0002', 2, '/news/22.html', 'Short description 22', b'1', 0, '2024-01-22 09:00:00', '2024-01-22 09:00:00'),
(23, 'News 23', '0001', 1, '/news/23.html', 'Short description 23', b'1', 0, '2024-01-23 09:00:00', '2024-01-23 09:00:00'),
(24, 'News 24', '0002', 2, '/news/24.html', 'Short description 24', b'1', 0, '2024-01-24 09:00:00', '2024-01-24 09:00:00'),
(25, 'News 25', '0001', 1, '/news/25.html', 'Short description 25', b'1', 0, '2024-01-25 09:00:00', '2024-01-25 09:00:00'),
(26, 'Hidden news', '0001', 1, '/news/26.html', 'Short description 26', b'0', 0, '2023-12-01 09:00:00', '2023-12-01 09:00:00'),
(27, 'Future news', '0002', 2, '/news/27.html', 'Short description 27', b'1', 0, '2023-12-02 09:00:00', NOW() + INTERVAL 1 YEAR);

INSERT INTO tbnvcontrols (mark, title, content, `sql`, TemplateType, enable, orderid, inputtime) VALUES
('home', 'Welcome', '<p>Welcome to the sample site.</p>', '', '1', b'1', 0, '2024-01-01 09:00:00'),
('home', 'Latest news', '<ul>#foreach($n in $latest.Rows)<li>$n.Title</li>#end</ul>', 'latest:select top 3 Title from tbnews where Enable=1 order by InputTime desc', '0', b'1', 1, '2024-01-01 09:01:00'),
('home', 'Disabled block', '<p>This block is disabled.</p>', '', '1', b'0', 2, '2024-01-01 09:02:00');
